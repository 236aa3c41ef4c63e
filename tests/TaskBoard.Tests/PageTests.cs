/*
 * Checks that the page and the window agree on message types. It reads both source files as text
 * and compares the sets pulled out with regular expressions.
 */
using System.Text.RegularExpressions;

namespace TaskBoard.Tests;

public class PageTests
{
    private static string Read(string relativePath)
    {
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(folder.FullName, "TaskBoard.slnx"))) folder = folder.Parent!;
        return File.ReadAllText(Path.Combine(folder.FullName, relativePath));
    }

    private static string Between(string text, string start, string end)
    {
        var from = text.IndexOf(start, StringComparison.Ordinal);
        // The slice begins at start and stops just before end.
        return text[from..text.IndexOf(end, from, StringComparison.Ordinal)];
    }

    private static HashSet<string> Matches(string text, string pattern) =>
        Regex.Matches(text, pattern).Select(match => match.Groups[1].Value).ToHashSet();

    [Fact]
    public void PageAndWindowSpeakTheSameMessages()
    {
        var window = Read("TaskBoard.V2/MainWindow.xaml.cs");
        var page = Read("TaskBoard.V2/Assets/App.html");

        // The window's handled types are the case labels in its message switch. The page's handled
        // types are the two-space-indented keys of its handlers object.
        var handledByWindow = Matches(Between(window, "switch (root.GetProperty(\"type\")", "catch (Exception ex)"), "case \"(\\w+)\":");
        handledByWindow.Remove("restore"); // sent by the tray icon, not the page
        var sentByPage = Matches(page, "send\\('(\\w+)'");
        Assert.Equal(handledByWindow.Order(), sentByPage.Order());

        var postedByWindow = Matches(window, "Post\\w*\\(new\\s*\\{\\s*type = \"(\\w+)\"");
        var handledByPage = Matches(Between(page, "const handlers = {", "\n};"), "(?m)^  (\\w+): ");
        Assert.Equal(postedByWindow.Order(), handledByPage.Order());
    }
}
