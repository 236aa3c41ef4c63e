using System.Text.Json;
using TaskBoard.Models;

namespace TaskBoard.Services;

/// <summary>圆桌记录只保存在用户可控的 JSON 文件中。</summary>
public sealed class RoundtableStore
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private static string Root => System.Environment.GetEnvironmentVariable("TASKBOARD_ROUNDTABLE_DIR")
        ?? System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
            "TaskBoard", "roundtables");

    public void Save(RoundtableSession session)
    {
        System.IO.Directory.CreateDirectory(Root);
        session.UpdatedAt = System.DateTime.Now;
        var path = System.IO.Path.Combine(Root, session.Id + ".json");
        var temp = path + ".tmp";
        System.IO.File.WriteAllText(temp, JsonSerializer.Serialize(session, Json));
        System.IO.File.Move(temp, path, true);
    }

    public RoundtableSession? Load(string id)
    {
        var path = System.IO.Path.Combine(Root, id + ".json");
        if (!System.IO.File.Exists(path)) return null;
        try { return JsonSerializer.Deserialize<RoundtableSession>(System.IO.File.ReadAllText(path), Json); }
        catch (System.Exception ex) { LogService.Error("圆桌记录读取失败：" + ex.Message); return null; }
    }

    public IReadOnlyList<RoundtableSession> ListForDiary(string diaryId)
    {
        if (!System.IO.Directory.Exists(Root)) return System.Array.Empty<RoundtableSession>();
        return System.IO.Directory.EnumerateFiles(Root, "*.json")
            .Select(path => Load(System.IO.Path.GetFileNameWithoutExtension(path)))
            .Where(item => item is not null && item.DiaryId == diaryId)
            .OrderByDescending(item => item!.UpdatedAt)
            .Cast<RoundtableSession>()
            .ToList();
    }

    public void Delete(string id)
    {
        var path = System.IO.Path.Combine(Root, id + ".json");
        if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
    }
}
