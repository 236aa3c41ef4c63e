/*
 * Converts Markdown text into a vertical StackPanel of WPF TextBlocks. SplitBlocks first groups
 * lines into single-line headings, list runs and paragraph runs. RenderBlock then chooses heading,
 * ordered list, unordered list or paragraph by regex on each block's start. ParseInlines turns
 * bold, italic, bold-italic and backtick spans into styled Runs. Brushes come from application
 * resources, falling back to black.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Text.RegularExpressions;

namespace TaskBoard.Services;

/// <summary>
/// 轻量级 Markdown 渲染器 - 将常见 Markdown 文本转为 WPF 控件
/// 支持：粗体、斜体、行内代码、标题、无序/有序列表
/// </summary>
public static class MarkdownRenderer
{
    /// <summary>渲染 Markdown 文本为 WPF Panel</summary>
    public static FrameworkElement Render(string markdown)
    {
        var panel = new StackPanel();
        var blocks = SplitBlocks(markdown);

        foreach (var block in blocks)
        {
            var element = RenderBlock(block);
            // Blank blocks come back as null and are skipped.
            if (element is not null) panel.Children.Add(element);
        }

        return panel;
    }

    private static FrameworkElement? RenderBlock(string block)
    {
        var trimmed = block.Trim();
        if (string.IsNullOrWhiteSpace(trimmed)) return null;

        var match = Regex.Match(trimmed, @"^(#{1,6})\s+(.+)$");
        if (match.Success)
        {
            var level = match.Groups[1].Length;
            // Font size is 18 minus twice the level: level 1 gives 16, level 3 gives 12, level 6
            // gives 6.
            var heading = new TextBlock
            {
                FontWeight = FontWeights.Bold,
                FontSize = 18 - (level * 2),
                Foreground = ResourceColor("TextColor"),
                Margin = new Thickness(0, 6, 0, 4)
            };
            heading.Inlines.AddRange(ParseInlines(match.Groups[2].Value.Trim()));
            return heading;
        }

        // The ordered pattern is tested before the unordered one. Both look only at the start of
        // the trimmed block.
        if (Regex.IsMatch(trimmed, @"^\d+\.\s"))
        {
            var items = SplitListItems(trimmed);
            return RenderList(items, ordered: true);
        }

        if (Regex.IsMatch(trimmed, @"^[-*+]\s"))
        {
            var items = SplitListItems(trimmed);
            return RenderList(items, ordered: false);
        }

        var text = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Foreground = ResourceColor("TextColor"),
            FontSize = 12,
            LineHeight = 18,
            Margin = new Thickness(0, 0, 0, 6)
        };
        text.Inlines.AddRange(ParseInlines(trimmed));
        return text;
    }

    private static FrameworkElement RenderList(List<string> items, bool ordered)
    {
        var panel = new StackPanel();
        // Numbers come from position, not from the source text, so "3. a" and "7. b" render as 1.
        // and 2.
        for (int i = 0; i < items.Count; i++)
        {
            var item = items[i];
            item = ordered
                ? Regex.Replace(item, @"^\d+\.\s", "")
                : Regex.Replace(item, @"^[-*+]\s", "");
            var text = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Foreground = ResourceColor("TextColor"),
                FontSize = 12,
                LineHeight = 18,
                Margin = new Thickness(0, 1, 0, 1)
            };
            // The marker is a separate semi-bold Run ahead of the item text.
            text.Inlines.Add(new Run((ordered ? $"{i + 1}." : "•") + " ")
            {
                FontWeight = FontWeights.SemiBold
            });
            text.Inlines.AddRange(ParseInlines(item));
            panel.Children.Add(text);
        }
        panel.Margin = new Thickness(0, 2, 0, 6);
        return panel;
    }

    private static List<string> SplitBlocks(string text)
    {
        var result = new List<string>();
        var lines = text.Split('\n');
        var current = new List<string>();
        var inList = false;

        foreach (var line in lines)
        {
            var trimmedLine = line.Trim();
            var isListItem = Regex.IsMatch(trimmedLine, @"^(\d+\.\s|[-*+]\s)");
            var isHeading = Regex.IsMatch(trimmedLine, @"^#{1,6}\s");

            // A non-blank line that is not an item ends the list. Blank lines between items stay
            // inside one list block.
            if (inList && !isListItem && !string.IsNullOrWhiteSpace(line))
            {
                result.Add(string.Join("\n", current));
                current.Clear();
                inList = false;
            }

            // && binds tighter than ||. The pending lines are flushed before any heading, or
            // before the first item of a new list. A paragraph line followed by "- a" therefore
            // yields a paragraph block and then a list block.
            if ((isHeading || isListItem && !inList) && current.Count > 0)
            {
                result.Add(string.Join("\n", current));
                current.Clear();
                inList = false;
            }

            if (isListItem) inList = true;

            current.Add(line);

            // Flushing right after adding makes each heading a block of its own.
            if (isHeading)
            {
                result.Add(string.Join("\n", current));
                current.Clear();
                inList = false;
            }
        }

        if (current.Count > 0)
            result.Add(string.Join("\n", current));

        return result;
    }

    /// <summary>
    /// Lines that do not start an item are joined with spaces onto the previous item. "- a"
    /// followed by "  more" becomes "- a more".
    /// </summary>
    private static List<string> SplitListItems(string block)
    {
        var result = new List<string>();
        var lines = block.Split('\n');
        var current = new List<string>();

        foreach (var line in lines)
        {
            var trimmedLine = line.Trim();
            var isItem = Regex.IsMatch(trimmedLine, @"^(\d+\.\s|[-*+]\s)");

            if (isItem)
            {
                if (current.Count > 0)
                    result.Add(string.Join(" ", current));
                current.Clear();
            }
            current.Add(trimmedLine);
        }

        if (current.Count > 0)
            result.Add(string.Join(" ", current));

        return result;
    }

    /// <summary>
    /// At each position the alternatives are tried in order, so *** beats ** and ** beats *. Lazy
    /// .+? closes at the nearest marker. "a **b** c" yields "a ", bold "b" and " c". Unpaired
    /// markers stay as literal text.
    /// </summary>
    private static List<Inline> ParseInlines(string text)
    {
        var result = new List<Inline>();
        var pattern = @"(\*\*\*(.+?)\*\*\*)|(\*\*(.+?)\*\*)|(\*(.+?)\*)|(`(.+?)`)";
        var matches = Regex.Matches(text, pattern);
        var lastEnd = 0;

        foreach (Match m in matches)
        {
            if (m.Index > lastEnd)
                result.Add(new Run(text[lastEnd..m.Index]));

            if (m.Groups[1].Success)
                result.Add(new Run(m.Groups[2].Value) { FontWeight = FontWeights.Bold, FontStyle = FontStyles.Italic });
            else if (m.Groups[3].Success)
                result.Add(new Run(m.Groups[4].Value) { FontWeight = FontWeights.Bold });
            else if (m.Groups[5].Success)
                result.Add(new Run(m.Groups[6].Value) { FontStyle = FontStyles.Italic });
            else if (m.Groups[7].Success)
                result.Add(new Run(m.Groups[8].Value) { FontFamily = new FontFamily("Consolas"), Background = ResourceColor("BorderColor") });

            lastEnd = m.Index + m.Length;
        }

        if (lastEnd < text.Length)
            result.Add(new Run(text[lastEnd..]));

        return result;
    }

    private static Brush ResourceColor(string key)
    {
        // A missing key, a non-Brush resource or no running Application all give black.
        return Application.Current?.TryFindResource(key) as Brush ?? Brushes.Black;
    }
}
