/*
 * Stores each session as one indented camelCase JSON file named by its Id. The folder comes from
 * TASKBOARD_ROUNDTABLE_DIR or, when that is unset, from the user's application data.
 */
using System.Text.Json;
using TaskBoard.Models;

namespace TaskBoard.Services;

/// <summary>圆桌记录只保存在用户可控的 JSON 文件中。</summary>
public sealed class RoundtableStore
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    /// <summary>
    /// The path is read again on every access, so changing the variable takes effect on the next
    /// call.
    /// </summary>
    private static string Root => Environment.GetEnvironmentVariable("TASKBOARD_ROUNDTABLE_DIR")
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "TaskBoard", "roundtables");

    public void Save(RoundtableSession session)
    {
        Directory.CreateDirectory(Root);
        // Setting UpdatedAt on each save gives ListForDiary its newest-first order.
        session.UpdatedAt = DateTime.Now;
        var path = Path.Combine(Root, session.Id + ".json");
        var temp = path + ".tmp";
        // The file is written to a temp path and then moved over the target, so a failed write
        // leaves the previous file intact.
        File.WriteAllText(temp, JsonSerializer.Serialize(session, Json));
        File.Move(temp, path, true);
    }

    public RoundtableSession? Load(string id)
    {
        var path = Path.Combine(Root, id + ".json");
        if (!File.Exists(path)) return null;
        // A corrupt file is logged and treated as missing.
        try { return JsonSerializer.Deserialize<RoundtableSession>(File.ReadAllText(path), Json); }
        catch (Exception ex) { LogService.Error("圆桌记录读取失败：" + ex.Message); return null; }
    }

    public IReadOnlyList<RoundtableSession> ListForDiary(string diaryId)
    {
        if (!Directory.Exists(Root)) return Array.Empty<RoundtableSession>();
        // Every file is read and parsed on each call, and unreadable files drop out.
        return Directory.EnumerateFiles(Root, "*.json")
            .Select(path => Load(Path.GetFileNameWithoutExtension(path)))
            .Where(item => item is not null && item.DiaryId == diaryId)
            .OrderByDescending(item => item!.UpdatedAt)
            .Cast<RoundtableSession>()
            .ToList();
    }

    public void Delete(string id)
    {
        var path = Path.Combine(Root, id + ".json");
        if (File.Exists(path)) File.Delete(path);
    }
}
