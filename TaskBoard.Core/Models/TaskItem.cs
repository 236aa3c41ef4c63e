/*
 * Models a board task whose persisted state is plain strings, ints, a bool and a list, with
 * JSON-ignored properties that give typed views over them. Date, StatusEnum and PriorityClass read
 * and write the stored CurrentDate, Status and Priority strings. The read-only properties
 * StatusDisplay, EffectiveDailyPriority and UnattendedDays are computed from the stored fields on
 * each read.
 */
using System.Globalization;
using System.Text.Json.Serialization;

namespace TaskBoard.Models {
    public enum TaskStatus { Todo, InProgress, Done, Stuck }

    /// <summary>看板上的一条任务；Status、Priority、CurrentDate 为存储字段，其余枚举与日期属性由它们派生。</summary>
    public sealed class TaskItem
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public string Project { get; set; } = "";
        public string Priority { get; set; } = "";
        public string Status { get; set; } = "";
        public string PreviousStep { get; set; } = "";
        public string NextStep { get; set; } = "";
        public string CreatedAt { get; set; } = "";
        public string OriginalDate { get; set; } = "";
        public string CurrentDate { get; set; } = "";
        public string TaskTime { get; set; } = "";
        public string DueDate { get; set; } = "";
        public List<string> CarryoverHistory { get; set; } = [];
        public string CompletedAt { get; set; } = "";
        public string StatusChangedAt { get; set; } = "";
        public string StartedAt { get; set; } = "";
        public int StatusRevision { get; set; }
        public string LastCheckinAt { get; set; } = "";
        public string LastCheckinStatusAt { get; set; } = "";
        public int LastCheckinStatusRevision { get; set; }
        public string ArchivedAt { get; set; } = "";
        public string DailyPriority { get; set; } = "";
        public string DailyPriorityDate { get; set; } = "";
        public bool IsDailyRecurring { get; set; }
        public string DailyRecurrenceSeriesId { get; set; } = "";

        /// <summary>
        /// Derived properties are left out of serialization, so only the string-backed fields are
        /// persisted.
        /// </summary>
        [JsonIgnore]
        public DateTime Date
        {
            // An empty or malformed CurrentDate reads as today, so the getter never throws; the
            // setter writes the same invariant yyyy-MM-dd form the getter expects.
            get => DateTime.TryParseExact(CurrentDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? date : DateTime.Today;
            set => CurrentDate = value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        [JsonIgnore]
        public TaskStatus StatusEnum
        {
            get => Status switch
            {
                "🔄进行中" => TaskStatus.InProgress,
                "🟢已完成" => TaskStatus.Done,
                "🔴已停滞" => TaskStatus.Stuck,
                _ => TaskStatus.Todo
            };
            set => Status = value switch
            {
                TaskStatus.InProgress => "🔄进行中",
                TaskStatus.Done => "🟢已完成",
                TaskStatus.Stuck => "🔴已停滞",
                _ => "⏳待开始"
            };
        }

        [JsonIgnore]
        public string PriorityClass
        {
            get => Priority switch
            {
                "🔴P0" => "P0",
                "🟠P1" => "P1",
                "🟡P2" => "P2",
                "⚪P3" => "P3",
                _ => ""
            };
            // Input is matched case-insensitively, so "p0" maps like "P0"; null, "P1" and any
            // other code all store the P1 label, while the getter returns "" for unknown stored
            // values.
            set => Priority = value?.ToUpperInvariant() switch
            {
                "P0" => "🔴P0",
                "P2" => "🟡P2",
                "P3" => "⚪P3",
                _ => "🟠P1"
            };
        }

        [JsonIgnore]
        public string StatusDisplay => string.Concat(Status.Where(char.IsLetterOrDigit));

        [JsonIgnore]
        public string EffectiveDailyPriority =>
            DailyPriorityDate == DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ? DailyPriority : "";

        /// <summary>距最近一次关注（打卡、状态变化、创建）过去的整天数。</summary>
        [JsonIgnore]
        public int UnattendedDays
        {
            get
            {
                // Unparseable or empty timestamps become null, which Max ignores; times are cut to
                // dates, so a latest timestamp two days before today gives 2.
                var last = new[] { LastCheckinAt, StatusChangedAt, CreatedAt }
                    .Select(value => DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var time) ? time.Date : (DateTime?)null)
                    .Max();
                // Returns 0 when nothing parses, and a future timestamp is clamped to 0 rather
                // than going negative.
                return last is null ? 0 : Math.Max(0, (DateTime.Today - last.Value).Days);
            }
        }
    }
}
