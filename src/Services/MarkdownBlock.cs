/*
 * Turns a small subset of Markdown into a stack of selectable, wrapping TextBlocks. Lines starting
 * with # become bold headings, and lines starting with "- " or "* " become indented bullets. Other
 * non-blank lines are joined with spaces into one paragraph until a blank line, heading or bullet
 * ends it.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace RalneVex.Desktop.Services;

/// <summary>利用許諾の Markdown を、見出し・段落・箇条書きだけの素の TextBlock に並べる。</summary>
public static class MarkdownBlock
{
    public static UIElement Build(string markdown, double fontSize)
    {
        var panel = new StackPanel { Spacing = fontSize * 0.6 };
        var paragraph = new List<string>();

        void Add(string text, double size, bool bold, double indent = 0) => panel.Children.Add(new TextBlock
        {
            Text = text, FontSize = size, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true,
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal, Margin = new Thickness(indent, 0, 0, 0),
        });
        void Flush()
        {
            if (paragraph.Count > 0) Add(string.Join(" ", paragraph), fontSize, false);
            paragraph.Clear();
        }

        foreach (var raw in markdown.Replace("\r\n", "\n").Split('\n'))
        {
            var line = raw.Trim();
            if (line.StartsWith('#'))
            {
                Flush();
                // The count of leading hashes sets the size: "## Terms" is level 2, giving "Terms"
                // at 1.3 times the base size, and three or more hashes all use 1.1.
                var level = line.TakeWhile(ch => ch == '#').Count();
                Add(line[level..].Trim(), fontSize * (level == 1 ? 1.5 : level == 2 ? 1.3 : 1.1), true);
            }
            else if (line.StartsWith("- ") || line.StartsWith("* "))
            {
                Flush();
                Add("• " + line[2..].Trim(), fontSize, false, fontSize);
            }
            else if (line.Length == 0) Flush();
            else paragraph.Add(line);
        }
        // Emits a paragraph still open when the text ends without a blank line.
        Flush();
        return panel;
    }
}
