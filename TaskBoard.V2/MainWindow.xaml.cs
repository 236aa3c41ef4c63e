/*
 * Acts as the native backend for an HTML page hosted in a WebView2 control and served from the
 * Assets folder. The page posts JSON messages carrying a "type" field. OnWebMessageReceived routes
 * each one to a diary, task, settings, roundtable, chat or speech handler, and results go back as
 * JSON through PostAsync, most often as a full "state" snapshot built by SendStateAsync. The
 * fields _currentDiaryDate and _currentDiaryId hold the selected diary and are read and rewritten
 * by the diary handlers. Speech events are marshalled onto the UI thread before posting.
 * Minimizing hides the window to a tray icon and suspends the WebView; restoring resumes it and
 * resends state.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Drawing;
using System.Text.Json;
using System.IO;
using System.Globalization;
using System.Linq;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using TaskBoard.Models;
using TaskBoard.Services;
using WinForms = System.Windows.Forms;
using TaskStatus = TaskBoard.Models.TaskStatus;

namespace TaskBoard;

public partial class MainWindow : Window
{
    /// <summary>
    /// Selected diary id; null means "the first diary on _currentDiaryDate". SendStateAsync and
    /// CurrentDiary fall back to that entry when the id is null or not found on the date, and
    /// SendStateAsync writes the resolved id back.
    /// </summary>
    private string? _currentDiaryId;
    /// <summary>
    /// One turn is a user entry plus an assistant entry, so ChatAsync trims _chatHistory to 8 * 2 =
    /// 16 entries.
    /// </summary>
    private const int MaxChatHistoryTurns = 8;
    private readonly TaskService _tasks = new();
    private readonly DiaryService _diaries = new();
    private readonly DiaryAiService _ai = new();
    private readonly MemoryService _memory = new();
    private readonly SpeechInputService _speech = new();
    private readonly VoiceService _voice = new();
    private readonly RoundtableService _roundtables = new();
    private readonly MultiModelService _models = new();
    private readonly AssistantService _taskAssistant = new();
    /// <summary>
    /// Web defaults give camelCase property names when writing and case-insensitive names when
    /// reading. The same options serialize every outgoing message and deserialize roundtable
    /// participants.
    /// </summary>
    private readonly JsonSerializerOptions _json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Filled by GenerateCandidatesAsync and consumed by ConfirmCandidatesAsync, which matches
    /// selections by name against this list and then clears it. If no candidates were generated, a
    /// confirmation adds nothing.
    /// </summary>
    private List<TaskItem> _pendingCandidates = [];
    /// <summary>
    /// Kept in yyyy-MM-dd form because SendStateAsync and CurrentDiary read it back with ParseExact
    /// in that exact format.
    /// </summary>
    private string _currentDiaryDate = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    /// <summary>
    /// Holds either "auto" or "off" once passed through NormalizeReadMode. With "auto", ChatAsync
    /// speaks every reply it posts.
    /// </summary>
    private string _readAloudMode = "off";
    /// <summary>
    /// Null until InitializeAsync creates it; PostAsync drops messages while it or its CoreWebView2
    /// is still null.
    /// </summary>
    private WebView2? _webView;
    private readonly WinForms.NotifyIcon _trayIcon;
    /// <summary>
    /// Set while RestoreFromTray changes WindowState, so the StateChanged event this raises does
    /// not send the window back to the tray.
    /// </summary>
    private bool _isRestoringFromTray;
    /// <summary>
    /// Read by SuspendWebViewForTrayAsync after its await, to resume at once if a restore happened
    /// while the suspend was pending.
    /// </summary>
    private bool _isInTray;
    /// <summary>
    /// Chat transcript fed back into each chat prompt; trimmed in ChatAsync and emptied by the
    /// clearConversation message.
    /// </summary>
    private readonly List<(string Role, string Content)> _chatHistory = [];

    /// <summary>
    /// The tray icon is created here, so it exists for the window's whole life. WebView setup waits
    /// for Loaded, after the visual tree exists.
    /// </summary>
    public MainWindow(bool openArchiveOnLoad = false)
    {
        InitializeComponent();
        _trayIcon = CreateTrayIcon();
        Loaded += async (_, _) => await InitializeAsync();
        StateChanged += OnWindowStateChanged;
        // On close, hides and disposes the tray icon, disposes the speech service and stops any
        // playback.
        Closed += (_, _) => { _trayIcon.Visible = false; _trayIcon.Dispose(); _speech.Dispose(); _voice.Stop(); };
        // These speech callbacks can arrive on another thread, so each one goes through
        // PostFromAnyThread instead of calling PostAsync directly.
        _speech.Status += text => PostFromAnyThread(new { type = "speechStatus", text });
        _speech.PartialResult += text => PostFromAnyThread(new { type = "speechPartial", text });
        _speech.FinalResult += text => PostFromAnyThread(new { type = "speechFinal", text });
        _speech.RecordingStarted += () => PostFromAnyThread(new { type = "speechRecording", active = true });
        _speech.RecordingStopped += () => PostFromAnyThread(new { type = "speechRecording", active = false });
    }

    // ==================== WebView2 初始化 ====================

    private async Task InitializeAsync()
    {
        try
        {
            // The persisted read-aloud mode is restored before the page loads, so the first state
            // message already carries it.
            _readAloudMode = NormalizeReadMode(AppSettingsService.Load().ReadAloudMode);
            _webView = new WebView2
            {
                DefaultBackgroundColor = Color.FromArgb(245, 245, 247)
            };
            // Inserted at index 0 so the WebView sits beneath the grid's later children, such as
            // LoadingPanel, which overlays it until navigation finishes.
            HostGrid.Children.Insert(0, _webView);
            // CoreWebView2 is null until this await completes, so every settings and handler call
            // below must come after it.
            await _webView.EnsureCoreWebView2Async();
            _webView.ZoomFactor = 1.0;
            _webView.CoreWebView2.Settings.AreDevToolsEnabled = false;
            _webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            // The message handler is attached before navigation starts, so the page's first
            // "ready" message cannot arrive unhandled.
            _webView.CoreWebView2.WebMessageReceived += OnWebMessageReceived;
            var assets = Path.Combine(AppContext.BaseDirectory, "Assets");
            // The throw lands in the catch below, which keeps the loading panel up and shows the
            // error.
            if (!Directory.Exists(assets)) throw new DirectoryNotFoundException("Assets 目录缺失。");
            // Serves the Assets folder under the host name "appassets", so App.html and its
            // resources load from disk through an http URL.
            _webView.CoreWebView2.SetVirtualHostNameToFolderMapping(
                "appassets", assets, CoreWebView2HostResourceAccessKind.Allow);
            // The tick count gives each launch a distinct URL, so an earlier cached copy of
            // App.html is not reused.
            _webView.Source = new Uri("http://appassets/App.html?_=" + DateTime.Now.Ticks);
            // The handler ignores the navigation result, so the loading panel is hidden whether or
            // not the page loaded.
            _webView.NavigationCompleted += (_, _) => LoadingPanel.Visibility = Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            LoadingPanel.Visibility = Visibility.Visible;
            LogService.Error($"HTML 产品界面启动失败：{ex}");
            MessageBox.Show("产品界面启动失败：" + ex.Message, "澄心日记", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// async void event handler: every exception, including a missing "type" or a missing required
    /// property, is caught below, logged, and turned into a generic toast. Unknown message types
    /// match no case and are ignored.
    /// </summary>
    private async void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            using var doc = JsonDocument.Parse(e.WebMessageAsJson);
            var root = doc.RootElement;
            switch (root.GetProperty("type").GetString())
            {
                case "ready": await SendStateAsync(); break;
                // After a save, only the streak is refreshed, not the full state.
                case "saveDiary": SaveDiaryMessage(root); await SendDiaryStreakAsync(); break;
                case "newDiary": CreateDiary(); await SendStateAsync(); break;
                // The id is not checked against the current date; if it is not on that date,
                // SendStateAsync falls back to the date's first diary.
                case "selectDiary": _currentDiaryId = root.GetProperty("id").GetString(); await SendStateAsync(); break;
                case "selectDiaryDate":
                    // A missing or blank date falls back to today in yyyy-MM-dd form.
                    _currentDiaryDate = root.TryGetProperty("date", out var date) && !string.IsNullOrWhiteSpace(date.GetString()) ? date.GetString()! : DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                    // Clearing the id makes SendStateAsync select the first diary of the newly
                    // chosen date.
                    _currentDiaryId = null;
                    await SendStateAsync(); break;
                case "setReadAloudMode":
                    // The mode is normalized, then persisted by loading, changing and saving the
                    // whole settings object, so other settings are kept.
                    _readAloudMode = NormalizeReadMode(root.TryGetProperty("mode", out var readMode) ? readMode.GetString() : null);
                    var readSettings = AppSettingsService.Load();
                    readSettings.ReadAloudMode = _readAloudMode;
                    AppSettingsService.Save(readSettings);
                    await PostAsync(new { type = "readAloudMode", mode = _readAloudMode });
                    break;
                case "saveSettings": await SaveSettingsAsync(root); break;
                case "saveApiKey": await SaveApiKeyAsync(root); break;
                case "saveModelApiKey": await SaveModelApiKeyAsync(root); break;
                case "createRoundtable": await CreateRoundtableAsync(root); break;
                case "runRoundtable": await RunRoundtableAsync(root); break;
                case "summarizeRoundtable": await SummarizeRoundtableAsync(root); break;
                case "appendRoundtableSummary": await AppendRoundtableSummaryAsync(root); break;
                case "deleteRoundtable":
                    _roundtables.Delete(root.GetProperty("id").GetString() ?? "");
                    await SendStateAsync();
                    await PostAsync(new { type = "toast", text = "圆桌记录已删除" });
                    break;
                case "saveMemory":
                    _memory.SaveEditableMemory(root.TryGetProperty("text", out var memory) ? memory.GetString() ?? "" : "");
                    await SendStateAsync();
                    await PostAsync(new { type = "toast", text = "长期理解摘要已保存" });
                    break;
                case "deleteDiary":
                    _diaries.DeleteDiary(root.GetProperty("id").GetString() ?? "");
                    _currentDiaryId = null;
                    await SendStateAsync(); break;
                case "renameDiary":
                    RenameDiary(root); await SendStateAsync(); break;
                case "toggleTask": ToggleTask(root.GetProperty("id").GetInt32()); await SendStateAsync(); break;
                // SaveTask returns false when a new task is blocked by the mid-cycle setting, when
                // the name is blank, or when the id matches no active task. Every false result
                // posts this toast instead of a state refresh.
                case "saveTask": if (SaveTask(root)) await SendStateAsync(); else await PostAsync(new { type = "toast", text = "当前已关闭“周期中途加入任务”，可在设置中开启" }); break;
                case "deleteTask": _tasks.DeleteTask(root.GetProperty("id").GetInt32()); await SendStateAsync(); break;
                case "archiveTask": _tasks.ArchiveTask(root.GetProperty("id").GetInt32()); await SendStateAsync(); break;
                case "restoreTask": _tasks.RestoreArchivedTask(root.GetProperty("id").GetInt32()); await SendStateAsync(); break;
                case "checkInTask": _tasks.CheckIn(root.GetProperty("id").GetInt32()); await SendStateAsync(); break;
                case "searchTasks": await SearchTasksAsync(root.GetProperty("query").GetString() ?? ""); break;
                case "continueDiary": await ContinueDiaryAsync(root.GetProperty("content").GetString() ?? ""); break;
                case "coach": await CoachAsync(root.GetProperty("content").GetString() ?? ""); break;
                case "chat": await ChatAsync(root.GetProperty("content").GetString() ?? ""); break;
                case "generateCandidates": await GenerateCandidatesAsync(root.GetProperty("content").GetString() ?? ""); break;
                case "confirmCandidates": await ConfirmCandidatesAsync(root); break;
                case "remember": _memory.AppendMemory(root.GetProperty("text").GetString() ?? ""); await PostAsync(new { type = "toast", text = "已经记住这个主题" }); break;
                case "toggleDictation": ToggleDictation(); break;
                case "speakCompanion": await SpeakCompanionAsync(root.GetProperty("text").GetString() ?? ""); break;
                case "stopSpeaking": _voice.Stop(); await PostAsync(new { type = "voiceState", speaking = false }); break;
                case "clearConversation": _chatHistory.Clear(); await PostAsync(new { type = "chatReply", clear = true }); break;
                case "restore": RestoreFromTray(); break;
            }
        }
        catch (Exception ex)
        {
            LogService.Error($"产品界面消息处理失败：{ex}");
            await PostAsync(new { type = "toast", text = "操作未完成，请稍后再试" });
        }
    }

    // ==================== 语音 ====================

    private void ToggleDictation()
    {
        // No microphone: a toast is posted and dictation state is not touched. PostAsync finishes
        // synchronously, so the toast is posted even though it is not awaited.
        if (!_speech.IsAvailable)
        {
            PostAsync(new { type = "toast", text = "没有检测到可用麦克风" });
            return;
        }

        // A single message toggles between starting and stopping recognition.
        if (_speech.IsListening) _speech.Stop();
        else _speech.Start();
    }

    /// <summary>
    /// Brackets the speech with voiceState true and false messages, so the page can show a speaking
    /// indicator for exactly as long as SpeakAndWaitAsync runs. Blank text posts nothing.
    /// </summary>
    private async Task SpeakCompanionAsync(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        await PostAsync(new { type = "voiceState", speaking = true });
        await _voice.SpeakAndWaitAsync(text);
        await PostAsync(new { type = "voiceState", speaking = false });
    }

    // ==================== 跨线程通信 ====================

    private void PostFromAnyThread(object message)
    {
        // Queues the post onto the UI thread, where the WebView2 object is used; the returned
        // operation is discarded.
        _ = Dispatcher.InvokeAsync(() => PostAsync(message));
    }

    // ==================== 前端状态同步 ====================

    private async Task SendStateAsync()
    {
        // Builds the full snapshot the page renders: the selected diary and its siblings on the
        // current date, sorted active tasks, archived tasks, the cycle summary, recent diaries,
        // the streak, memory, provider statuses, roundtables and settings.
        var date = DateTime.ParseExact(_currentDiaryDate, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        var allDiariesOnDate = _diaries.GetDiariesByDate(date);
        // Keeps the selected id if that diary is on the date, else takes the first one. A date
        // with no diaries gives null.
        var diary = allDiariesOnDate.FirstOrDefault(d => d.EntryId == _currentDiaryId) ?? allDiariesOnDate.FirstOrDefault();
        // Writes the resolution back, so later saves target the diary the page was just shown.
        _currentDiaryId = diary?.EntryId;
        // false sorts before true, so unfinished tasks come first, each group then ordered by
        // priority string, giving P0 before P1 before P2.
        var tasks = _tasks.GetAllActiveTasks()
            .OrderBy(t => t.StatusEnum == TaskStatus.Done)
            .ThenBy(t => t.PriorityClass).ToList();
        var archivedTaskEntities = _tasks.GetArchivedTaskItems();
        var settings = AppSettingsService.Load();
        var cycleSummary = BuildCycleSummary(tasks, archivedTaskEntities, settings.TaskCycle);
        var archivedTasks = _tasks.GetArchivedTasks().Select(task => new
        {
            id = task.Id, name = task.Name, project = task.Project,
            previousStep = task.PreviousStep, nextStep = task.NextStep,
            date = task.ArchivedAt == DateTime.MinValue ? "" : task.ArchivedAt.ToString("M月d日")
        });
        object diaryStreak = BuildDiaryStreak(_diaries.GetAllDiaries());
        // Roundtables are listed only when a diary is selected; otherwise an empty array is sent.
        var roundtables = string.IsNullOrWhiteSpace(_currentDiaryId) ? Array.Empty<RoundtableSession>() : _roundtables.ListForDiary(_currentDiaryId).ToArray();
        await PostAsync(new
        {
            type = "state",
            diary = diary is null ? null : DiaryDto(diary),
            diaries = allDiariesOnDate.Select(DiaryDto),
            tasks = tasks.Select(ToTaskDto),
            archivedTasks,
            cycleSummary,
            recentDiaries = _diaries.GetRecentDiaries(60).Select(DiaryDto),
            diaryStreak,
            memory = _memory.LoadEditableMemory(),
            aiStatuses = _models.GetProviderStatuses(),
            roundtables,
            readAloudMode = _readAloudMode,
            settings = new
            {
                autoSaveDiary = settings.AutoSaveDiary,
                allowMidCycleTasks = settings.AllowMidCycleTasks,
                followSystemTheme = settings.FollowSystemTheme,
                taskCycle = NormalizeTaskCycle(settings.TaskCycle),
                apiConfigured = new LlmService().IsConfigured
            }
        });
    }

    /// <summary>
    /// Shape of one diary as the page sees it; reused by the state snapshot for the selected diary,
    /// the date's diaries and recent diaries.
    /// </summary>
    internal static object DiaryDto(DiaryEntry entry) => new
    {
        id = entry.EntryId, title = entry.Title, content = entry.Content,
        date = entry.Date, mood = entry.Mood, tags = entry.Tags,
        createdAt = entry.CreatedAt, updatedAt = entry.UpdatedAt
    };

    /// <summary>
    /// Only entries with non-blank content count. Their dates are parsed, unparsable ones are
    /// skipped, and the set merges several entries on one day. Counting starts at today if written,
    /// otherwise at yesterday, so an unwritten today does not break a running streak. Example:
    /// entries on yesterday, two days ago and four days ago, none today: the cursor starts at
    /// yesterday, counts 2, stops at three days ago, giving length 2 and hasWrittenToday false.
    /// </summary>
    private static object BuildDiaryStreak(IEnumerable<DiaryEntry> diaries)
    {
        var dates = diaries
            .Where(entry => !string.IsNullOrWhiteSpace(entry.Content))
            .Select(entry => DateTime.TryParse(entry.Date, out var date) ? (DateTime?)date.Date : null)
            .Where(date => date.HasValue).Select(date => date!.Value)
            .ToHashSet();
        var today = DateTime.Today;
        var hasWrittenToday = dates.Contains(today);
        var cursor = hasWrittenToday ? today : today.AddDays(-1);
        var length = 0;
        while (dates.Contains(cursor))
        {
            length++;
            cursor = cursor.AddDays(-1);
        }

        return new
        {
            length,
            hasWrittenToday
        };
    }

    /// <summary>
    /// Lightweight refresh used after a diary save, sending only the streak instead of the whole
    /// state.
    /// </summary>
    private Task SendDiaryStreakAsync() =>
        PostAsync(new { type = "diaryStreak", streak = BuildDiaryStreak(_diaries.GetAllDiaries()) });

    /// <summary>
    /// Counts tasks in the current week or month. Non-recurring active tasks are always in scope.
    /// Recurring ones count only if their CurrentDate, or failing that their OriginalDate, lies in
    /// the cycle. Archived tasks count if done with a completion date, or else current date, in the
    /// cycle. DistinctBy keeps the first copy, so an active task wins over an archived one with the
    /// same id.
    /// </summary>
    private static object BuildCycleSummary(
        IEnumerable<TaskItem> activeTasks,
        IEnumerable<TaskItem> archivedTasks,
        string cycle)
    {
        var today = DateTime.Today;
        var (cycleStart, cycleEnd) = GetCurrentCycleRange(today, cycle);
        var activeList = activeTasks.ToList();

        var completedArchived = archivedTasks
            .Where(task => task.StatusEnum == TaskStatus.Done)
            .Where(task =>
            {
                var date = NullableDay(task.CompletedAt) ?? NullableDay(task.CurrentDate);
                return date is not null && date >= cycleStart && date <= cycleEnd;
            });

        var cycleTasks = activeList.Where(task =>
            {
                if (string.IsNullOrWhiteSpace(task.DailyRecurrenceSeriesId)) return true;
                var date = NullableDay(task.CurrentDate) ?? NullableDay(task.OriginalDate);
                return date is not null && date >= cycleStart && date <= cycleEnd;
            })
            .Concat(completedArchived)
            .DistinctBy(task => task.Id)
            .ToList();

        var completedCount = cycleTasks.Count(task => task.StatusEnum == TaskStatus.Done);
        var totalCount = cycleTasks.Count;
        // Math.Round uses banker's rounding: 1 done of 8 gives 12.5, which becomes 12, while 3 of
        // 8 gives 37.5, which becomes 38. An empty cycle reports 0 instead of dividing by zero.
        var percent = totalCount == 0 ? 0 : (int)Math.Round(completedCount * 100d / totalCount);

        return new
        {
            startDate = cycleStart.ToString("yyyy-MM-dd"),
            endDate = cycleEnd.ToString("yyyy-MM-dd"),
            totalCount,
            completedCount,
            percent,
            daysLeft = Math.Max(0, (cycleEnd - today).Days),
            endsToday = today == cycleEnd,
            cycle = NormalizeTaskCycle(cycle)
        };
    }

    /// <summary>
    /// Anything other than "monthly" in any letter case, including null, is treated as weekly.
    /// </summary>
    private static string NormalizeTaskCycle(string? cycle) =>
        string.Equals(cycle, "monthly", StringComparison.OrdinalIgnoreCase) ? "monthly" : "weekly";

    /// <summary>
    /// Monthly runs from the 1st to the day before the next month's 1st, so February in a leap year
    /// ends on the 29th. Weekly runs Monday to Sunday: DayOfWeek is 0 for Sunday, so (0 + 6) % 7 =
    /// 6 steps back to Monday, and Wednesday (3) steps back 2.
    /// </summary>
    private static (DateTime Start, DateTime End) GetCurrentCycleRange(DateTime today, string cycle)
    {
        if (NormalizeTaskCycle(cycle) == "monthly")
        {
            var start = new DateTime(today.Year, today.Month, 1);
            return (start, start.AddMonths(1).AddDays(-1));
        }

        var mondayStart = today.AddDays(-(((int)today.DayOfWeek + 6) % 7));
        return (mondayStart, mondayStart.AddDays(6));
    }

    /// <summary>
    /// The next cycle starts the day after the current one ends. A monthly next cycle ends on the
    /// last day of that following month.
    /// </summary>
    private static (DateTime Start, DateTime End) GetNextCycleRange(DateTime today, string cycle)
    {
        var current = GetCurrentCycleRange(today, cycle);
        var nextStart = current.End.AddDays(1);
        var nextEnd = NormalizeTaskCycle(cycle) == "monthly" ? nextStart.AddMonths(1).AddDays(-1) : nextStart.AddDays(6);
        return (nextStart, nextEnd);
    }

    /// <summary>
    /// Invariant-culture parse with the time part dropped; empty or unparsable text gives null,
    /// which the cycle filters treat as out of range.
    /// </summary>
    internal static DateTime? NullableDay(string value) =>
        DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            ? date.Date
            : null;

    // ==================== 日记操作 ====================

    private void SaveDiaryMessage(JsonElement root)
    {
        // "content" is required; a missing value throws and ends as the generic toast. An entryId
        // sent by the page overrides the current selection.
        var content = root.GetProperty("content").GetString() ?? "";
        if (root.TryGetProperty("entryId", out var entryId) && !string.IsNullOrWhiteSpace(entryId.GetString()))
            _currentDiaryId = entryId.GetString();
        var current = CurrentDiary();
        // A string mood becomes a one-item list, or an empty list if blank. A missing or
        // non-string mood keeps the current diary's moods.
        var mood = root.TryGetProperty("mood", out var moodValue) && moodValue.ValueKind == JsonValueKind.String
            ? new[] { moodValue.GetString() ?? "" }.Where(value => !string.IsNullOrWhiteSpace(value)).ToList()
            : current?.Mood ?? [];
        // An array replaces the tags with its non-blank strings; anything else keeps the current
        // diary's tags.
        var tags = root.TryGetProperty("tags", out var tagValues) && tagValues.ValueKind == JsonValueKind.Array
            ? tagValues.EnumerateArray().Select(value => value.GetString() ?? "")
                .Where(value => !string.IsNullOrWhiteSpace(value)).ToList()
            : current?.Tags ?? [];
        SaveDiary(content, mood, tags);
    }

    /// <summary>
    /// Writes a full replacement entry for the selected diary. The id is the current diary's, else
    /// _currentDiaryId, else a new GUID. Title, creation time and generated task ids carry over,
    /// and null mood or tags keep the existing values, which lets content-only callers such as
    /// CoachAsync save without losing them.
    /// </summary>
    private void SaveDiary(string content, List<string>? mood = null, List<string>? tags = null)
    {
        var current = CurrentDiary();
        var diary = new DiaryEntry
        {
            EntryId = current?.EntryId ?? _currentDiaryId ?? Guid.NewGuid().ToString("N"),
            Date = _currentDiaryDate,
            Title = current?.Title ?? "",
            Content = content,
            Mood = mood ?? current?.Mood ?? [],
            Tags = tags ?? current?.Tags ?? [],
            CreatedAt = current?.CreatedAt ?? DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
            UpdatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
            GeneratedTaskIds = current?.GeneratedTaskIds ?? []
        };
        _diaries.SaveDiary(diary);
        // Stores the id so later saves update this same entry instead of creating another.
        _currentDiaryId = diary.EntryId;
    }

    /// <summary>
    /// Blank id or title is ignored. The id is selected first, and the result is checked because
    /// CurrentDiary can fall back to a different diary when the id is not on the current date; in
    /// that case nothing is renamed.
    /// </summary>
    private void RenameDiary(JsonElement root)
    {
        var id = root.TryGetProperty("id", out var idValue) ? idValue.GetString() ?? "" : "";
        var title = root.TryGetProperty("title", out var titleValue) ? titleValue.GetString()?.Trim() ?? "" : "";
        if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(title)) return;
        _currentDiaryId = id;
        var diary = CurrentDiary();
        if (diary is null || diary.EntryId != id) return;
        diary.Title = title;
        diary.UpdatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        _diaries.SaveDiary(diary);
    }

    /// <summary>
    /// Adds an empty, untitled diary on the selected date and selects it, so the following state
    /// message shows it.
    /// </summary>
    private void CreateDiary()
    {
        var diary = new DiaryEntry
        {
            EntryId = Guid.NewGuid().ToString("N"),
            Date = _currentDiaryDate,
            Content = "",
            CreatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
            UpdatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
        };
        _diaries.SaveDiary(diary);
        _currentDiaryId = diary.EntryId;
    }

    /// <summary>
    /// Looks for the selected id among the diaries on the current date; if it is absent, returns
    /// whatever GetDiaryByDate gives for that date.
    /// </summary>
    private DiaryEntry? CurrentDiary()
    {
        var date = DateTime.ParseExact(_currentDiaryDate, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        var diaries = _diaries.GetDiariesByDate(date);
        return diaries.FirstOrDefault(d => d.EntryId == _currentDiaryId)
               ?? _diaries.GetDiaryByDate(date);
    }

    // ==================== 任务操作 ====================

    private static string NormalizeReadMode(string? mode) => mode == "auto" ? "auto" : "off";

    private void ToggleTask(int id)
    {
        var task = _tasks.GetAllActiveTasks().FirstOrDefault(item => item.Id == id);
        if (task is null) return;
        task.StatusEnum = task.StatusEnum == TaskStatus.Done ? TaskStatus.Todo : TaskStatus.Done;
        _tasks.UpdateTask(task);
    }

    private bool SaveTask(JsonElement root)
    {
        var id = root.TryGetProperty("id", out var idValue) ? idValue.GetInt32() : 0;
        if (id <= 0 && !AppSettingsService.Load().AllowMidCycleTasks)
            return false;
        var task = id > 0
            ? _tasks.GetAllActiveTasks().FirstOrDefault(item => item.Id == id)
            : new TaskItem();
        if (task is null) return false;
        task.Name = root.GetProperty("name").GetString()?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(task.Name)) return false;
        task.Project = root.TryGetProperty("project", out var projectValue) ? projectValue.GetString() ?? "生活" : "生活";
        task.PreviousStep = root.TryGetProperty("previousStep", out var previousValue) ? previousValue.GetString() ?? "" : "";
        task.NextStep = root.TryGetProperty("nextStep", out var nextValue) ? nextValue.GetString() ?? "" : "";
        task.PriorityClass = root.TryGetProperty("priority", out var priorityValue) ? priorityValue.GetString() ?? "P1" : "P1";
        task.StatusEnum = root.TryGetProperty("status", out var statusValue) && Enum.TryParse(statusValue.GetString(), true, out TaskStatus status) ? status : TaskStatus.Todo;
        task.Date = root.TryGetProperty("date", out var dateValue) && DateTime.TryParse(dateValue.GetString(), out var date) ? date : DateTime.Today;
        // An invalid time is stored as an empty string, meaning all day, instead of rejecting the
        // save.
        task.TaskTime = root.TryGetProperty("taskTime", out var timeValue) && IsValidTaskTime(timeValue.GetString()) ? timeValue.GetString() ?? "" : "";
        // An absent dueDate keeps the task's existing value, unlike the other fields, which reset
        // to defaults.
        task.DueDate = root.TryGetProperty("dueDate", out var dueDateValue) ? dueDateValue.GetString() ?? "" : task.DueDate;
        // dailyPriority changes only when the key is present. A non-blank value is stamped with
        // today's date; a blank value clears both.
        if (root.TryGetProperty("dailyPriority", out var priorityAllocationValue))
        {
            task.DailyPriority = priorityAllocationValue.GetString() ?? "";
            task.DailyPriorityDate = string.IsNullOrWhiteSpace(task.DailyPriority)
                ? ""
                : DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
        // Only a JSON true enables recurrence. An existing series id is kept so edits stay in the
        // same series, and turning recurrence off clears it.
        task.IsDailyRecurring = root.TryGetProperty("isDailyRecurring", out var dailyValue) && dailyValue.ValueKind == JsonValueKind.True;
        if (task.IsDailyRecurring && string.IsNullOrWhiteSpace(task.DailyRecurrenceSeriesId))
            task.DailyRecurrenceSeriesId = Guid.NewGuid().ToString("N");
        else if (!task.IsDailyRecurring)
            task.DailyRecurrenceSeriesId = "";
        if (id > 0) _tasks.UpdateTask(task);
        else _tasks.AddTask(task);
        return true;
    }

    /// <summary>
    /// Up to 20 task hits and 20 diary hits, tasks first, capped at 30 in total. For example, 20
    /// task matches and 15 diary matches return all 20 tasks and the first 10 diaries. Diary hits
    /// use member names camel-cased by _json, so the key is "entryId", not DiaryDto's "id".
    /// </summary>
    private async Task SearchTasksAsync(string query)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            await PostAsync(new { type = "searchResults", results = Array.Empty<object>() });
            return;
        }

        var tasks = _tasks.SearchTasks(query.Trim()).Take(20).Select(task => (object)new { type = "task", task = ToTaskDto(task) });
        var diaries = _diaries.SearchDiaries(query.Trim()).Take(20).Select(entry => (object)new { type = "diary", entry = new { entry.EntryId, entry.Title, entry.Date, entry.Content, entry.Mood, entry.Tags } });
        await PostAsync(new { type = "searchResults", results = tasks.Concat(diaries).Take(30) });
    }

    /// <summary>
    /// Only keys present in the message are changed. A non-boolean value makes GetBoolean throw,
    /// which ends as the generic toast.
    /// </summary>
    private async Task SaveSettingsAsync(JsonElement root)
    {
        var settings = AppSettingsService.Load();
        if (root.TryGetProperty("autoSaveDiary", out var autoSave))
            settings.AutoSaveDiary = autoSave.GetBoolean();
        if (root.TryGetProperty("allowMidCycleTasks", out var allow))
            settings.AllowMidCycleTasks = allow.GetBoolean();
        if (root.TryGetProperty("followSystemTheme", out var followTheme))
            settings.FollowSystemTheme = followTheme.GetBoolean();
        if (root.TryGetProperty("taskCycle", out var taskCycle))
            settings.TaskCycle = NormalizeTaskCycle(taskCycle.GetString());
        AppSettingsService.Save(settings);
        await SendStateAsync();
        await PostAsync(new { type = "toast", text = "设置已保存" });
    }

    /// <summary>
    /// A blank key becomes null, and setting a variable to null removes it. The process-level call
    /// affects this running process, and the User-level call persists it in the user's environment.
    /// SendStateAsync then recomputes apiConfigured.
    /// </summary>
    private async Task SaveApiKeyAsync(JsonElement root)
    {
        var key = root.TryGetProperty("key", out var value)
            ? value.GetString()?.Trim() ?? ""
            : "";
        var normalized = string.IsNullOrWhiteSpace(key) ? null : key;
        Environment.SetEnvironmentVariable("TASKBOARD_DEEPSEEK_API_KEY", normalized);
        Environment.SetEnvironmentVariable("TASKBOARD_DEEPSEEK_API_KEY", normalized, EnvironmentVariableTarget.User);
        await SendStateAsync();
        await PostAsync(new
        {
            type = "toast",
            text = normalized is null ? "DeepSeek API Key 已清除" : "DeepSeek API Key 已保存"
        });
    }

    /// <summary>
    /// Provider and raw key are passed to the model service as given; the toast wording depends
    /// only on whether the key is blank.
    /// </summary>
    private async Task SaveModelApiKeyAsync(JsonElement root)
    {
        var provider = root.TryGetProperty("provider", out var value) ? value.GetString() ?? "" : "";
        var key = root.TryGetProperty("key", out var keyValue) ? keyValue.GetString() : null;
        _models.SaveApiKey(provider, key);
        await SendStateAsync();
        await PostAsync(new { type = "toast", text = string.IsNullOrWhiteSpace(key) ? "API Key 已清除" : "API Key 已保存" });
    }

    /// <summary>
    /// A blank topic throws, which the dispatcher turns into the generic toast. Participants are
    /// deserialized with the same web options, so the page's camelCase keys match. Without a
    /// selected diary the session is tied to an empty id, and the scope defaults to "currentDiary".
    /// Only the session is posted, not a full state.
    /// </summary>
    private async Task CreateRoundtableAsync(JsonElement root)
    {
        var topic = root.TryGetProperty("topic", out var rawTopic) ? rawTopic.GetString()?.Trim() ?? "" : "";
        if (string.IsNullOrWhiteSpace(topic))
            throw new InvalidOperationException("请先填写圆桌议题。");

        var diary = CurrentDiary();
        var participants = root.TryGetProperty("participants", out var rawParticipants)
            ? JsonSerializer.Deserialize<List<RoundtableParticipant>>(rawParticipants.GetRawText(), _json)
            : null;
        var session = _roundtables.Create(
            diary?.EntryId ?? "",
            topic,
            root.TryGetProperty("contextScope", out var scope) ? scope.GetString() ?? "currentDiary" : "currentDiary",
            root.TryGetProperty("goal", out var goal) ? goal.GetString() ?? "" : "",
            participants);
        await PostAsync(new { type = "roundtableSession", session });
    }

    /// <summary>
    /// An unknown id throws. Optional context, follow-up and participant id are passed as empty or
    /// null when absent. The session returned by RunRoundAsync replaces the loaded one in the
    /// reply.
    /// </summary>
    private async Task RunRoundtableAsync(JsonElement root)
    {
        var id = root.GetProperty("id").GetString() ?? "";
        var session = _roundtables.Load(id) ?? throw new InvalidOperationException("圆桌记录不存在或已删除。");
        var contextText = root.TryGetProperty("context", out var rawContext)
            ? rawContext.GetString() ?? ""
            : "";
        var followUp = root.TryGetProperty("followUp", out var rawFollowUp)
            ? rawFollowUp.GetString()
            : null;
        var participantId = root.TryGetProperty("participantId", out var rawParticipantId)
            ? rawParticipantId.GetString()
            : null;
        session = await _roundtables.RunRoundAsync(session, contextText, followUp, participantId);
        await PostAsync(new { type = "roundtableSession", session });
    }

    /// <summary>
    /// Posts the summarized session, then a full state so the roundtable list shows the new
    /// summary.
    /// </summary>
    private async Task SummarizeRoundtableAsync(JsonElement root)
    {
        var id = root.GetProperty("id").GetString() ?? "";
        var session = _roundtables.Load(id) ?? throw new InvalidOperationException("圆桌记录不存在或已删除。");
        session = await _roundtables.SummarizeAsync(session);
        await PostAsync(new { type = "roundtableSession", session });
        await SendStateAsync();
    }

    /// <summary>
    /// Needs an existing summary. The markdown section is appended to the content the page sends,
    /// with trailing whitespace trimmed, and saved to the currently selected diary, whichever diary
    /// the session was created for. SaveDiary is called without mood or tags, so those are kept.
    /// </summary>
    private async Task AppendRoundtableSummaryAsync(JsonElement root)
    {
        var id = root.GetProperty("id").GetString() ?? "";
        var session = _roundtables.Load(id) ?? throw new InvalidOperationException("圆桌记录不存在或已删除。");
        if (session.Summary is null) throw new InvalidOperationException("请先生成圆桌纪要。");
        var current = root.TryGetProperty("content", out var rawContent) ? rawContent.GetString() ?? "" : "";
        var summary = session.Summary;
        var section = $"\n## 澄心圆桌 · {session.Topic}\n\n**共同发现**\n{FormatSummaryItems(summary.SharedFindings)}\n\n**不同看法**\n{FormatSummaryItems(summary.DifferentViews)}\n\n**候选方案**\n{FormatSummaryItems(summary.Options)}\n\n**仍需确认**\n{FormatSummaryItems(summary.Questions)}\n\n**可以带走的一小步**\n{FormatSummaryItems(summary.NextSteps)}";
        SaveDiary(current.TrimEnd() + section);
        await SendStateAsync();
        await PostAsync(new { type = "toast", text = "圆桌纪要已写回当前日记" });
    }

    /// <summary>
    /// Drops blank items and bullets the rest, joined by Environment.NewLine. For example, ["a", "
    /// ", " b "] gives "- a" and "- b" on two lines; no usable item gives a single placeholder
    /// bullet.
    /// </summary>
    private static string FormatSummaryItems(IEnumerable<string> items)
    {
        var value = string.Join(Environment.NewLine, items.Where(item => !string.IsNullOrWhiteSpace(item)).Select(item => "- " + item.Trim()));
        return string.IsNullOrWhiteSpace(value) ? "- 暂无" : value;
    }

    // ==================== AI 操作 ====================

    private async Task ContinueDiaryAsync(string content)
    {
        // Sends the 14 most recent diaries plus the page's unsaved text; nothing is saved here.
        var continuation = await _ai.ContinueAsync(_diaries.GetRecentDiaries(14), content);
        await PostAsync(new { type = "continuation", text = continuation });
    }

    /// <summary>
    /// The text is saved first, so CurrentDiary returns the updated entry; a fallback entry dated
    /// today is used if no diary resolves.
    /// </summary>
    private async Task CoachAsync(string content)
    {
        SaveDiary(content);
        var current = CurrentDiary() ?? new DiaryEntry { Date = DateTime.Today.ToString("yyyy-MM-dd"), Content = content };
        var text = await _ai.CoachAsync(current, _diaries.GetRecentDiaries(14), _tasks.GetAllActiveTasks());
        await PostAsync(new { type = "companion", text });
    }

    /// <summary>
    /// Blank input is ignored. The prompt combines the date, weekday and time, weather if known,
    /// earlier turns, today's diary, the first three recent diaries cut to 40 characters, and the
    /// first three task names. A parsed task action is tried before the model is asked.
    /// </summary>
    private async Task ChatAsync(string content)
    {
        if (string.IsNullOrWhiteSpace(content)) return;
        var current = CurrentDiary() ?? new DiaryEntry { Date = DateTime.Today.ToString("yyyy-MM-dd"), Content = "" };
        var recentDiaries = _diaries.GetRecentDiaries(7);
        var tasks = _tasks.GetAllActiveTasks();
        var llm = new LlmService();

        var systemPrompt = "你是澄心，用户的个人生活伙伴和任务管家。用温暖、简洁、朋友的口吻回复，1-3句话，不要自称AI或机器人。你可以查询任务，也可以直接修改任务的状态、长期优先级、今日安排、日期、时间、项目、名称、上一步和下一步，还可以为任务打卡。任务时间默认为全天，也可设置为具体的 HH:mm。今日安排只有：未安排、今天必须完成、今天推进一步、有余力再做、今天不安排。不要声称自己无法操作任务；当操作已经由程序完成时，简洁确认结果。";
        var now = DateTime.Now;
        // DayOfWeek numbers Sunday as 0, matching this array's order.
        var day = new[] { "星期日", "星期一", "星期二", "星期三", "星期四", "星期五", "星期六" }[(int)now.DayOfWeek];
        var timeInfo = $"当前时间：{now:yyyy年M月d日} {day} {now:HH:mm}";
        var weather = WeatherService.Instance.CurrentWeather;
        if (!string.IsNullOrWhiteSpace(weather)) timeInfo += "\n当前天气：" + weather;
        // Built before the new message is added, so the current message appears only once, in the
        // "user says" part.
        var historyLines = _chatHistory.Select(m => (m.Role == "user" ? "用户" : "澄心") + ": " + m.Content).ToList();
        var historyPart = historyLines.Count > 0 ? "【最近对话】\n" + string.Join("\n", historyLines) : "";

        var prompt = $"""
{timeInfo}
用户今天的日记：{current.Content}
近期日记：{string.Join(" | ", recentDiaries.Take(3).Select(d => d.Content.Length > 40 ? d.Content[..40] + "…" : d.Content))}
当前任务：{string.Join("、", tasks.Take(3).Select(t => t.Name))}
""";

        // Trimming removes the oldest entries one by one. With 16 stored entries, the new user
        // entry makes 17 and the oldest is dropped; the reply then makes 17 again until the next
        // call trims.
        _chatHistory.Add(("user", content));
        _taskAssistant.AddHistory("你", content);
        while (_chatHistory.Count > MaxChatHistoryTurns * 2)
            _chatHistory.RemoveAt(0);

        var promptParts = new List<string>();
        if (!string.IsNullOrWhiteSpace(historyPart))
            promptParts.Add(historyPart);
        promptParts.Add(prompt);
        promptParts.Add("用户说：" + content);
        promptParts.Add("请用温暖、简洁、朋友的口吻回复，1-3句话：");
        var systemInput = string.Join("\n\n", promptParts);

        string text;
        try
        {
            // A recognised and applied task action answers with a confirmation and skips the model
            // call; any other result falls through to the normal chat reply.
            var action = await _taskAssistant.TryParseActionAsync(content, tasks);
            if (action is not null && TryApplyChatTaskAction(action, tasks, out var operationReply))
            {
                _chatHistory.Add(("assistant", operationReply));
                _taskAssistant.AddHistory("管家", operationReply);
                await SendStateAsync();
                await PostAsync(new { type = "chatReply", text = operationReply });
                if (_readAloudMode == "auto")
                    await SpeakCompanionAsync(operationReply);
                return;
            }

            text = await llm.AskAsync(systemPrompt, systemInput);
            _chatHistory.Add(("assistant", text));
            _taskAssistant.AddHistory("管家", text);
            await PostAsync(new { type = "chatReply", text });
            if (_readAloudMode == "auto")
                await SpeakCompanionAsync(text);
        }
        catch (Exception ex)
        {
            LogService.Error("聊天失败：" + ex.Message);
            text = "抱歉，我现在有点忙，稍后再聊吧。";
            _chatHistory.Add(("assistant", text));
            await PostAsync(new { type = "chatReply", text });
            if (_readAloudMode == "auto")
                await SpeakCompanionAsync(text);
        }
    }

    /// <summary>
    /// Finds the task by exact, case-insensitive name among the tasks passed in; no match returns
    /// false. Each case checks its value and returns false without saving when it is invalid. Most
    /// cases fall through to a shared save and confirmation; checkin returns on its own.
    /// </summary>
    private bool TryApplyChatTaskAction(
        ExtractedAction action,
        IReadOnlyCollection<TaskItem> tasks,
        out string reply)
    {
        reply = "";
        var task = tasks.FirstOrDefault(item =>
            string.Equals(item.Name, action.TaskName, StringComparison.OrdinalIgnoreCase));
        if (task is null) return false;

        switch (action.Action)
        {
            case "priority":
                // Accepts P0 to P3 in any case and stores it upper-cased, so "p2" becomes "P2".
                if (!new[] { "P0", "P1", "P2", "P3" }.Contains(action.Value.ToUpperInvariant()))
                    return false;
                task.PriorityClass = action.Value.ToUpperInvariant();
                break;

            case "status":
                // An unrecognised status maps to the task's current status, so this assignment
                // changes nothing before the check below returns false.
                task.StatusEnum = action.Value.Trim() switch
                {
                    "待开始" => TaskStatus.Todo,
                    "进行中" => TaskStatus.InProgress,
                    "已完成" => TaskStatus.Done,
                    "已停滞" => TaskStatus.Stuck,
                    _ => task.StatusEnum
                };
                if (!new[] { "待开始", "进行中", "已完成", "已停滞" }.Contains(action.Value.Trim()))
                    return false;
                break;

            case "date":
                if (!DateTime.TryParseExact(action.Value, "yyyy-MM-dd",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                    return false;
                task.Date = date;
                break;

            case "time":
                if (!TryNormalizeTaskTime(action.Value, out var taskTime)) return false;
                task.TaskTime = taskTime;
                break;

            case "project":
                task.Project = action.Value.Trim();
                break;

            case "name":
                task.Name = action.Value.Trim();
                break;

            case "previousStep":
                task.PreviousStep = action.Value.Trim();
                break;

            case "nextStep":
                task.NextStep = action.Value.Trim();
                break;

            case "dailyPriority":
                if (!TryNormalizeDailyPriority(action.Value, out var dailyPriority))
                    return false;
                task.DailyPriority = dailyPriority;
                task.DailyPriorityDate = string.IsNullOrWhiteSpace(dailyPriority)
                    ? ""
                    : DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                break;

            case "checkin":
                // CheckIn persists on its own, so this case returns before the shared UpdateTask.
                _tasks.CheckIn(task.Id);
                reply = $"已为「{task.Name}」完成今日打卡。";
                return true;

            default:
                return false;
        }

        // An empty value is rejected for every field except time, where empty means all day.
        if (string.IsNullOrWhiteSpace(action.Value) && action.Action != "time") return false;

        _tasks.UpdateTask(task);
        // Example: action "time" with value "9:05" reports the time label and "09:05".
        reply = $"已更新「{task.Name}」：{GetChatActionLabel(action.Action)}设为“{GetChatActionValueLabel(action.Action, action.Value)}”。";
        return true;
    }

    /// <summary>
    /// Matching ignores case through ToLowerInvariant. Several aliases map to each stored code, and
    /// the "clear" aliases map to an empty string meaning unscheduled. The sentinel marks anything
    /// else as invalid.
    /// </summary>
    private static bool TryNormalizeDailyPriority(string value, out string normalized)
    {
        normalized = value.Trim().ToLowerInvariant() switch
        {
            "today_must" or "must" or "必须完成" or "今天必须完成" => "today_must",
            "推进一步" or "今天推进一步" or "today_progress" or "progress" => "today_progress",
            "today_optional" or "optional" or "有余力再做" => "today_optional",
            "today_skip" or "skip" or "今天不安排" => "today_skip",
            "normal" or "clear" or "未安排" => "",
            _ => "__invalid__"
        };
        return normalized != "__invalid__";
    }

    private static string GetChatActionLabel(string action) => action switch
    {
        "priority" => "长期优先级",
        "status" => "状态",
        "date" => "日期",
        "time" => "时间",
        "project" => "项目",
        "name" => "名称",
        "previousStep" => "上一步",
        "nextStep" => "下一步",
        "dailyPriority" => "今日安排",
        _ => "任务"
    };

    /// <summary>
    /// Turns a stored action value into confirmation text. A time is normalized, with empty shown
    /// as all day. Fields other than dailyPriority are echoed raw, and an unmatched dailyPriority
    /// reads as unscheduled.
    /// </summary>
    private static string GetChatActionValueLabel(string action, string value)
    {
        if (action == "time" && TryNormalizeTaskTime(value, out var taskTime))
            return string.IsNullOrWhiteSpace(taskTime) ? "全天" : taskTime;
        if (action != "dailyPriority") return value;
        return value.Trim().ToLowerInvariant() switch
        {
            "today_must" or "must" or "必须完成" or "今天必须完成" => "今天必须完成",
            "推进一步" or "今天推进一步" or "today_progress" or "progress" => "今天推进一步",
            "today_optional" or "optional" or "有余力再做" => "有余力再做",
            "today_skip" or "skip" or "今天不安排" => "今天不安排",
            _ => "未安排"
        };
    }

    /// <summary>
    /// Empty input or an all-day keyword gives an empty string and succeeds. Otherwise the text
    /// must parse as hours and minutes, and is rewritten with two-digit hours, so "9:05" becomes
    /// "09:05"; "25:00" fails.
    /// </summary>
    private static bool TryNormalizeTaskTime(string? value, out string normalized)
    {
        var text = value?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(text) || text == "全天" || text == "all-day" || text == "allday")
        {
            normalized = "";
            return true;
        }
        if (TimeOnly.TryParseExact(text, ["H:mm", "HH:mm"],
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var time))
        {
            normalized = time.ToString("HH:mm", CultureInfo.InvariantCulture);
            return true;
        }
        normalized = "";
        return false;
    }

    /// <summary>
    /// Validation only; callers that use this keep the raw string rather than the normalized one.
    /// </summary>
    private static bool IsValidTaskTime(string? value) => TryNormalizeTaskTime(value, out _);

    /// <summary>
    /// Saves non-blank text first. Unfinished active tasks sorted by priority are passed twice to
    /// the generator. Results are deduplicated against those tasks and each other, and the first
    /// five are kept as pending. They are sent with the next cycle's date range, where confirmed
    /// tasks will be placed.
    /// </summary>
    private async Task GenerateCandidatesAsync(string content)
    {
        if (!string.IsNullOrWhiteSpace(content)) SaveDiary(content);
        var active = _tasks.GetAllActiveTasks()
            .Where(task => task.StatusEnum != TaskStatus.Done)
            .OrderBy(task => task.PriorityClass)
            .ToList();
        var recent = _diaries.GetRecentDiaries(30);
        var current = CurrentDiary() ?? recent.FirstOrDefault() ?? new DiaryEntry { Date = DateTime.Today.ToString("yyyy-MM-dd"), Content = "" };
        var generated = await _ai.GenerateTasksAsync(current, recent, active, active);
        _pendingCandidates = RemoveDuplicateCandidates(generated, active).Take(5).ToList();
        var settings = AppSettingsService.Load();
        var (nextStart, nextEnd) = GetNextCycleRange(DateTime.Today, settings.TaskCycle);
        await PostAsync(new
        {
            type = "candidates",
            items = _pendingCandidates.Select(ToTaskDto),
            existing = active.Select(ToTaskDto),
            startDate = nextStart.ToString("yyyy-MM-dd"),
            endDate = nextEnd.ToString("yyyy-MM-dd")
        });
    }

    /// <summary>
    /// Keeps generator order, so of two near-duplicates the earlier one stays. Each candidate is
    /// compared with existing tasks and with the candidates already kept.
    /// </summary>
    private static IEnumerable<TaskItem> RemoveDuplicateCandidates(
        IEnumerable<TaskItem> generated, IReadOnlyCollection<TaskItem> existing)
    {
        var candidates = new List<TaskItem>();
        foreach (var candidate in generated)
        {
            var duplicatesExisting = existing.Any(task => AreLikelyDuplicate(candidate, task));
            var duplicatesKept = candidates.Any(task => AreLikelyDuplicate(candidate, task));
            if (!duplicatesExisting && !duplicatesKept) candidates.Add(candidate);
        }
        return candidates;
    }

    /// <summary>
    /// Names are normalized first, and an empty name never matches. Equal names match. A contained
    /// name matches when the shorter is at least 4 characters, so "read" inside "readbook" matches.
    /// Then bigram scores for the name, steps and a fingerprint repeating the name twice to weight
    /// it are checked against fixed thresholds. The last rule is one-directional: left's name of 4
    /// or more characters found anywhere in right's fingerprint.
    /// </summary>
    private static bool AreLikelyDuplicate(TaskItem left, TaskItem right)
    {
        var leftName = NormalizeForComparison(left.Name);
        var rightName = NormalizeForComparison(right.Name);
        if (leftName.Length == 0 || rightName.Length == 0) return false;
        if (leftName == rightName) return true;

        var shorterLength = Math.Min(leftName.Length, rightName.Length);
        if (shorterLength >= 4 && (leftName.Contains(rightName) || rightName.Contains(leftName)))
            return true;

        var leftPrevious = NormalizeForComparison(left.PreviousStep);
        var rightPrevious = NormalizeForComparison(right.PreviousStep);
        var leftNext = NormalizeForComparison(left.NextStep);
        var rightNext = NormalizeForComparison(right.NextStep);
        var nameSimilarity = BigramSimilarity(leftName, rightName);
        var previousSimilarity = BigramSimilarity(leftPrevious, rightPrevious);
        var nextSimilarity = BigramSimilarity(leftNext, rightNext);
        var stepSimilarity = Math.Max(previousSimilarity, nextSimilarity);

        var leftFingerprint = leftName + leftName + leftPrevious + leftNext + NormalizeForComparison(left.Project);
        var rightFingerprint = rightName + rightName + rightPrevious + rightNext + NormalizeForComparison(right.Project);
        var fingerprintSimilarity = BigramSimilarity(leftFingerprint, rightFingerprint);

        var sameProject = string.Equals(
            left.Project?.Trim(),
            right.Project?.Trim(),
            StringComparison.OrdinalIgnoreCase);
        if (nameSimilarity >= 0.72 || fingerprintSimilarity >= 0.62) return true;
        if (nameSimilarity >= 0.58 && stepSimilarity >= 0.20) return true;
        if (sameProject && nameSimilarity >= 0.48 && fingerprintSimilarity >= 0.42) return true;

        return leftName.Length >= 4 && rightFingerprint.Contains(leftName);
    }

    /// <summary>
    /// Dice coefficient over the sets of distinct bigrams. Example: "night" gives ni, ig, gh, ht
    /// and "nacht" gives na, ac, ch, ht; one shared pair gives 2 * 1 / 8 = 0.25.
    /// </summary>
    private static double BigramSimilarity(string left, string right)
    {
        if (left.Length == 0 || right.Length == 0) return 0;
        if (left == right) return 1;

        var leftParts = ToBigrams(left);
        var rightParts = ToBigrams(right);
        if (leftParts.Count == 0 || rightParts.Count == 0) return 0;

        var intersection = leftParts.Count(part => rightParts.Contains(part));
        return 2d * intersection / (leftParts.Count + rightParts.Count);
    }

    /// <summary>
    /// Lower-cases and strips whitespace and punctuation, so "Read, Book!" becomes "readbook".
    /// Symbols that are not punctuation, such as '+', are kept.
    /// </summary>
    private static string NormalizeForComparison(string? value) =>
        string.Concat((value ?? "").ToLowerInvariant().Where(ch => !char.IsWhiteSpace(ch) && !char.IsPunctuation(ch)));

    /// <summary>
    /// A one-character string becomes a single one-character part; an empty string gives an empty
    /// set. Repeats collapse because it is a set, so "aaaa" gives only "aa".
    /// </summary>
    private static HashSet<string> ToBigrams(string value)
    {
        var parts = new HashSet<string>(StringComparer.Ordinal);
        if (value.Length == 1) parts.Add(value);
        for (var index = 0; index < value.Length - 1; index++) parts.Add(value.Substring(index, 2));
        return parts;
    }

    /// <summary>
    /// Selected names are matched case-insensitively against the pending list, so only the
    /// generated task objects are added, not fields edited in the page. Each added task is dated to
    /// the next cycle's start. The list is cleared whatever was picked, so a repeated confirmation
    /// adds nothing.
    /// </summary>
    private async Task ConfirmCandidatesAsync(JsonElement root)
    {
        var selected = root.GetProperty("items").EnumerateArray()
            .Select(item => item.GetProperty("name").GetString())
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var startDate = GetNextCycleRange(DateTime.Today, AppSettingsService.Load().TaskCycle).Start;
        var added = 0;
        foreach (var task in _pendingCandidates.Where(task => selected.Contains(task.Name)))
        {
            task.Date = startDate;
            _tasks.AddTask(task);
            added++;
        }
        _pendingCandidates.Clear();
        await SendStateAsync();
        await PostAsync(new { type = "toast", text = added == 0 ? "已保留现有任务，下周期不新增任务" : $"下周期已加入 {added} 项新任务" });
    }

    /// <summary>
    /// Sends CurrentDate as the task date and EffectiveDailyPriority as its daily priority, rather
    /// than the raw Date and DailyPriority fields set when saving.
    /// </summary>
    private object ToTaskDto(TaskItem task) => new
    {
        id = task.Id, name = task.Name, project = task.Project, previousStep = task.PreviousStep,
        nextStep = task.NextStep, status = task.Status, statusDisplay = task.StatusDisplay,
        priority = task.PriorityClass, date = task.CurrentDate, taskTime = task.TaskTime, dueDate = task.DueDate,
        dailyPriority = task.EffectiveDailyPriority,
        isDailyRecurring = task.IsDailyRecurring, lastCheckinAt = task.LastCheckinAt
    };

    // ==================== 消息发送 ====================

    private async Task PostAsync(object message)
    {
        // Messages are silently dropped before the WebView has initialized.
        if (_webView?.CoreWebView2 is null) return;
        _webView.CoreWebView2.PostWebMessageAsJson(
            JsonSerializer.Serialize(message, _json));
        // The post itself is synchronous; returning a completed task lets every caller await it
        // the same way.
        await Task.CompletedTask;
    }

    // ==================== 托盘 ====================

    private WinForms.NotifyIcon CreateTrayIcon()
    {
        // Exit goes through the WPF dispatcher to Close, which raises Closed and disposes this
        // icon along with the speech service.
        var menu = new WinForms.ContextMenuStrip();
        menu.Items.Add("打开澄心日记", null, (_, _) => RestoreFromTray());
        menu.Items.Add(new WinForms.ToolStripSeparator());
        menu.Items.Add("退出", null, (_, _) => Dispatcher.Invoke(Close));
        var icon = new WinForms.NotifyIcon
        {
            Icon = LoadApplicationIcon(),
            Text = "澄心日记",
            ContextMenuStrip = menu,
            Visible = true
        };
        icon.DoubleClick += (_, _) => RestoreFromTray();
        return icon;
    }

    /// <summary>
    /// Uses the icon embedded in the running executable; falls back to the generic application icon
    /// when the path is unknown or extraction gives nothing.
    /// </summary>
    private static Icon LoadApplicationIcon()
    {
        var executablePath = Environment.ProcessPath;
        if (!string.IsNullOrWhiteSpace(executablePath))
        {
            var icon = System.Drawing.Icon.ExtractAssociatedIcon(executablePath);
            if (icon is not null) return icon;
        }

        return SystemIcons.Application;
    }

    /// <summary>
    /// Does nothing if the window is already hidden. Dictation and playback stop, the WebView is
    /// collapsed and the window hidden before the suspend starts. The suspend is started without
    /// waiting, and the balloon tip is requested for 1500 ms.
    /// </summary>
    private void MinimizeToTray()
    {
        if (!IsVisible) return;

        _isInTray = true;
        if (_speech.IsListening) _speech.Stop();
        _voice.Stop();
        if (_webView is not null) _webView.Visibility = Visibility.Collapsed;
        ShowInTaskbar = false;
        Hide();
        SuspendWebViewForTrayAsync();
        _trayIcon.ShowBalloonTip(1500, "澄心日记", "已缩小到系统托盘，双击托盘图标即可恢复。", WinForms.ToolTipIcon.Info);
    }

    /// <summary>
    /// Runs after MinimizeToTray has collapsed the control and hidden the window. Suspend failures
    /// are only logged. If a restore cleared _isInTray while the suspend was pending, the view is
    /// resumed at once so it does not stay suspended in a visible window.
    /// </summary>
    private async Task SuspendWebViewForTrayAsync()
    {
        try
        {
            if (_webView?.CoreWebView2 is null) return;

            await _webView.CoreWebView2.TrySuspendAsync();
            if (!_isInTray) _webView.CoreWebView2.Resume();
        }
        catch (Exception exception)
        {
            LogService.Error("托盘模式暂停 WebView2 失败：" + exception.Message);
        }
    }

    /// <summary>
    /// Called from the tray menu, a double-click or a page message; calls off the UI thread are
    /// re-run there synchronously.
    /// </summary>
    private void RestoreFromTray()
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(RestoreFromTray);
            return;
        }

        _isInTray = false;
        // Guards OnWindowStateChanged while WindowState is set below, so the restore is not taken
        // for a new minimize.
        _isRestoringFromTray = true;
        // The view is resumed and made visible before the window is shown again.
        if (_webView?.CoreWebView2 is not null) _webView.CoreWebView2.Resume();
        if (_webView is not null) _webView.Visibility = Visibility.Visible;
        ShowInTaskbar = true;
        Show();
        WindowState = WindowState.Normal;
        Activate();
        _isRestoringFromTray = false;
        // Resends the full state and a "restored" notice without awaiting either.
        _ = SendStateAsync();
        _ = PostAsync(new { type = "restored" });
    }

    /// <summary>
    /// Any minimize sends the window to the tray unless it comes from RestoreFromTray itself.
    /// </summary>
    private void OnWindowStateChanged(object? sender, EventArgs e)
    {
        if (WindowState == WindowState.Minimized && !_isRestoringFromTray)
            MinimizeToTray();
    }
}
