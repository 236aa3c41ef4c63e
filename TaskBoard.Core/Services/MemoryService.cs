/*
 * Keeps the assistant's editable memory as four Markdown files in a roaming application-data
 * folder, and recreates any missing file with default text before each operation.
 * LoadPromptContext joins the files under section headings, then adds the local time, the weekday
 * and any weather text already available. The first instance in the process starts the single
 * background weather update. The memory methods touch only memory.md, and saving rewrites that
 * file whole.
 */
using System.IO;
using System.Text;

namespace TaskBoard.Services;

/// <summary>
/// 面板助理记忆服务
/// 所有用户可编辑记忆均为本地 Markdown。
/// </summary>
public sealed class MemoryService
{
    private readonly string _root;
    private static readonly WeatherService _weather = WeatherService.Instance;
    /// <summary>
    /// Stays 0 until the first constructor claims the fetch. It is an int because
    /// Interlocked.Exchange works on int.
    /// </summary>
    private static int _weatherFetched;

    /// <summary>首次创建实例时触发一次天气获取。</summary>
    public MemoryService()
    {
        _root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "TaskBoard", "AssistantMemory");
        EnsureFiles();
        TriggerWeatherFetch();
    }

    private static void TriggerWeatherFetch()
    {
        // Exchange stores 1 and returns the previous value. Only one caller ever sees 0, even when
        // constructors run concurrently.
        if (Interlocked.Exchange(ref _weatherFetched, 1) != 0)
            return;

        // The update is deliberately not awaited. Prompt context simply lacks weather until it
        // finishes.
        _ = _weather.UpdateAsync();
    }

    public string LoadPromptContext()
    {
        // Files deleted since construction come back with their defaults.
        EnsureFiles();
        var sb = new StringBuilder();
        AppendFile(sb, "soul.md", "人格设定");
        AppendFile(sb, "preferences.md", "用户偏好");
        AppendFile(sb, "project_context.md", "项目背景");
        AppendFile(sb, "memory.md", "动态记忆");

        var now = DateTime.Now;
        // DayOfWeek numbers Sunday as 0, so this array must start with Sunday.
        var weekdays = new[] { "星期日", "星期一", "星期二", "星期三", "星期四", "星期五", "星期六" };
        sb.AppendLine("## 当前环境");
        sb.AppendLine($"当前时间：{now:yyyy年M月d日} {weekdays[(int)now.DayOfWeek]} {now:HH:mm}");

        var weather = _weather.CurrentWeather;
        // Skips empty weather and this placeholder string.
        if (!string.IsNullOrWhiteSpace(weather) && weather != "未知（天气信息正在获取中）")
            sb.AppendLine($"当前天气：{weather}");

        return sb.ToString();
    }

    public void AppendMemory(string text)
    {
        EnsureFiles();
        var path = Path.Combine(_root, "memory.md");
        File.AppendAllText(path, $"- {DateTime.Now:yyyy-MM-dd HH:mm}：{text}\n", Encoding.UTF8);
    }

    public string LoadEditableMemory()
    {
        EnsureFiles();
        var text = File.ReadAllText(Path.Combine(_root, "memory.md"), Encoding.UTF8);
        // Strips the heading that SaveEditableMemory writes, so a load-then-save round trip does
        // not duplicate it.
        return text.StartsWith("# 动态记忆", StringComparison.Ordinal)
            ? text[("# 动态记忆".Length)..].Trim()
            : text.Trim();
    }

    public void SaveEditableMemory(string text)
    {
        EnsureFiles();
        // Overwrites the whole file, including lines added by AppendMemory.
        File.WriteAllText(Path.Combine(_root, "memory.md"), "# 动态记忆\n\n" + text.Trim() + "\n", Encoding.UTF8);
    }

    private void EnsureFiles()
    {
        Directory.CreateDirectory(_root);
        EnsureFile("soul.md", "你是任务管家，温和、清醒、直接。你会帮助用户理解任务进度、发现拖延风险，并给出简洁可执行建议。\n");
        EnsureFile("preferences.md", "- 建议简洁明确。\n- 不要一次给太多建议。\n- 发现拖延时温和提醒，不责备。\n");
        EnsureFile("project_context.md", "# 项目背景\n\n后续可在这里补充各项目背景。\n");
        EnsureFile("memory.md", "# 动态记忆\n\n");
    }

    private void EnsureFile(string name, string content)
    {
        var path = Path.Combine(_root, name);
        // Existing files are never overwritten, so user edits survive.
        if (!File.Exists(path)) File.WriteAllText(path, content, Encoding.UTF8);
    }

    private void AppendFile(StringBuilder builder, string name, string title)
    {
        var path = Path.Combine(_root, name);
        if (!File.Exists(path)) return;
        builder.AppendLine($"## {title}");
        builder.AppendLine(File.ReadAllText(path, Encoding.UTF8));
    }
}
