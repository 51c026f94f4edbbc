/*
 * Shows a help window with a fixed list of topic buttons beside a content panel that displays the
 * chosen topic. Each topic is a markdown asset, parsed line by line into headings, bullets and
 * paragraphs, with inline bold and monospace runs. The FontDisplay and FontMono resources must
 * resolve from this window.
 */
using Avalonia.Controls;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Linq;

namespace IxtaRo.App.Views;

public partial class HelpDialog : Window
{
    /// <summary>
    /// Slug picks the asset Assets/Help/{slug}.md, and Title is the button text. The first entry is
    /// the page shown on open.
    /// </summary>
    private static readonly (string Slug, string Title)[] Topics =
    {
        ("getting-started", "Getting started"),
        ("annotate", "Annotate and mark up"),
        ("fill-sign", "Fill and sign"),
        ("pages", "Organise pages"),
        ("ocr-convert", "OCR and convert"),
        ("print", "Print"),
        ("licence", "Licence and trial"),
        ("privacy", "Privacy and crash reports"),
    };

    public HelpDialog()
    {
        // Must run before the next two calls, because TopicList and ContentPanel are created by
        // the markup.
        InitializeComponent();
        BuildTopicList();
        ShowTopic(Topics[0].Slug);
    }

    private void BuildTopicList()
    {
        foreach (var (slug, title) in Topics)
        {
            var b = new Button { Classes = { "tool" }, Content = title, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch };
            // Each handler keeps its own slug, because C# gives foreach a fresh variable on every
            // pass.
            b.Click += (_, _) => ShowTopic(slug);
            TopicList.Children.Add(b);
        }
    }

    private void ShowTopic(string slug)
    {
        // Clearing first makes a topic switch replace the page instead of appending to it.
        ContentPanel.Children.Clear();
        string md;
        try
        {
            using var stream = Avalonia.Platform.AssetLoader.Open(new Uri($"avares://IxtaRo.App/Assets/Help/{slug}.md"));
            using var reader = new System.IO.StreamReader(stream);
            md = reader.ReadToEnd();
        }
        catch
        {
            // Any failure to open or read the asset shows this placeholder page instead.
            md = "# Not available\nThis topic could not be loaded.";
        }
        RenderMarkdown(md);
    }

    private void RenderMarkdown(string markdown)
    {
        // CRLF is normalised before splitting. Blank lines are dropped, so gaps between blocks
        // come only from heading margins.
        foreach (var raw in markdown.Replace("\r\n", "\n").Split('\n'))
        {
            var line = raw.TrimEnd();
            if (line.Length == 0) continue;

            if (line.StartsWith("### ", StringComparison.Ordinal))
                ContentPanel.Children.Add(Heading(line[4..], 14, FontWeight.Bold, 10));
            else if (line.StartsWith("## ", StringComparison.Ordinal))
                ContentPanel.Children.Add(Heading(line[3..], 16, FontWeight.Bold, 14));
            else if (line.StartsWith("# ", StringComparison.Ordinal))
                ContentPanel.Children.Add(Heading(line[2..], 20, FontWeight.ExtraBold, 2));
            else if (line.StartsWith("- ", StringComparison.Ordinal))
            {
                var bullet = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8, Margin = new Avalonia.Thickness(8, 0, 0, 0) };
                bullet.Children.Add(new TextBlock { Text = "•", FontSize = 13 });
                bullet.Children.Add(Paragraph(line[2..], 560));
                ContentPanel.Children.Add(bullet);
            }
            else
                ContentPanel.Children.Add(Paragraph(line, 600));
        }
    }

    /// <summary>
    /// The top margin grows with heading level, so lower-level headings (## 14, ### 10) get more
    /// space above than the title (# 2).
    /// </summary>
    private TextBlock Heading(string text, double size, FontWeight weight, double topMargin) => new()
    {
        Text = text,
        FontSize = size,
        FontWeight = weight,
        Margin = new Avalonia.Thickness(0, topMargin, 0, 2),
        FontFamily = (FontFamily)this.FindResource("FontDisplay")!,
    };

    private TextBlock Paragraph(string text, double maxWidth)
    {
        var tb = new TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap, FontSize = 13, MaxWidth = maxWidth, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left };
        var inlines = new Avalonia.Controls.Documents.InlineCollection();
        foreach (var segment in SplitRuns(text))
        {
            var run = new Avalonia.Controls.Documents.Run(segment.text);
            if (segment.bold) run.FontWeight = FontWeight.Bold;
            if (segment.mono) { run.FontFamily = (FontFamily)this.FindResource("FontMono")!; run.FontSize = 12; }
            inlines.Add(run);
        }
        tb.Inlines = inlines;
        return tb;
    }

    private static IEnumerable<(string text, bool bold, bool mono)> SplitRuns(string text)
    {
        int i = 0;
        while (i < text.Length)
        {
            // An opening ** with no closing pair falls through and is treated as plain text.
            if (text.AsSpan(i).StartsWith("**"))
            {
                var end = text.IndexOf("**", i + 2, StringComparison.Ordinal);
                // For "a **b** c", the runs are "a ", bold "b" and " c".
                if (end > 0) { yield return (text[(i + 2)..end], true, false); i = end + 2; continue; }
            }
            if (text[i] == '`')
            {
                var end = text.IndexOf('`', i + 1);
                if (end > 0) { yield return (text[(i + 1)..end], false, true); i = end + 1; continue; }
            }
            // A plain run ends at the nearest later ** or backtick, so that marker is tried on the
            // next pass.
            var next = new[] { text.IndexOf("**", i, StringComparison.Ordinal), text.IndexOf('`', i) }
                .Where(n => n >= 0).ToArray();
            var stop = next.Length == 0 ? text.Length : next.Min();
            // An unmatched marker at i would give an empty run and an endless loop. Emitting one
            // character moves past it: "**x" yields "*" and then "*x".
            if (stop == i) stop = i + 1;
            yield return (text[i..stop], false, false);
            i = stop;
        }
    }
}
