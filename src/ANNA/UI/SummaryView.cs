using System.Text;
using System.Text.RegularExpressions;

namespace ANNA;

/// <summary>
/// Shows a report: a line "Bereich&lt;TAB&gt;Angaben" starts a table whose rows are the following "Area&lt;TAB&gt;• item" lines;
/// everything else is shown as text. <see cref="Text"/> stays the plain report.
/// </summary>
public sealed class SummaryView : RichTextBox
{
    // Mono's RichTextBox ignores \cell; a tab after the area keeps both columns apart there. Characters of the ANSI
    // code page are written as \'xx: Mono misplaces the text runs that \u splits off after a tab.
    static readonly string CellGap = Type.GetType("Mono.Runtime") is null ? "" : @"\tab";
    static readonly Encoding Ansi = Encoding.GetEncoding(1252);
    string source = "";
    string document = "";
    int renderedWidth;

    public SummaryView() => ReadOnly = true;

    public override string Text
    {
        get => source;
        set { source = value ?? ""; Render(); }
    }

    /// <summary>The RTF document this view rendered (Mono's RichTextBox drops tables when it re-emits its own Rtf).</summary>
    public new string Rtf => document;

    // Mono refills the control from Text when it creates the handle.
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        Render();
    }

    protected override void OnFontChanged(EventArgs e)
    {
        base.OnFontChanged(e);
        Render();
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        if (ClientSize.Width != renderedWidth && document.Contains(@"\trowd")) Render();
    }

    void Render()
    {
        renderedWidth = ClientSize.Width;
        var total = Math.Max(3000, (renderedWidth - 30) * 15);
        var area = total * 3 / 10;
        var rtf = new StringBuilder(@"{\rtf1\ansi\ansicpg1252\deff0{\fonttbl{\f0\fnil " + Escape(Font.Name) + @";}}{\colortbl;\red228\green240\blue242;}\f0\fs" + (int)Math.Round(Font.SizeInPoints * 2) + " ");
        var table = false;
        foreach (var line in source.Replace("\r\n", "\n").Split('\n'))
        {
            var header = line.TrimEnd() == "Bereich\tAngaben";
            if (header) table = true;
            else if (!line.Contains('\t')) table = false;
            if (!table) { rtf.Append(@"\pard ").Append(Escape(line)).Append(@"\par "); continue; }
            var cells = line.Split(['\t'], 2);
            const string borders = @"\clbrdrt\brdrs\brdrw10\clbrdrl\brdrs\brdrw10\clbrdrb\brdrs\brdrw10\clbrdrr\brdrs\brdrw10";
            var shade = header ? @"\clcbpat1" : "";
            rtf.Append(@"\trowd\trgaph90\trleft0").Append(shade).Append(borders).Append(@"\cellx").Append(area)
                .Append(shade).Append(borders).Append(@"\cellx").Append(total)
                .Append(@"\pard\intbl").Append(cells[0].Length == 0 ? "" : @"\b " + Escape(cells[0]) + (header ? "" : @"\b0 ")).Append(CellGap).Append(@"\cell ")
                .Append(Escape(cells[1].Replace('\t', ' '))).Append(header ? @"\b0" : "").Append(@"\cell\row ");
        }
        document = rtf.Append(@"\pard}").ToString();
        base.Rtf = document;
    }

    static string Escape(string text)
    {
        var escaped = new StringBuilder();
        foreach (var c in text)
            escaped.Append(c switch
            {
                '\\' or '{' or '}' => "\\" + c,
                '\t' => @"\tab ",
                _ when c > 127 && Ansi.GetBytes([c]) is [var b] && Ansi.GetChars([b])[0] == c => @"\'" + b.ToString("x2"),
                _ when c > 127 => @"\u" + (short)c + "?",
                _ => c.ToString()
            });
        return escaped.ToString();
    }
}

/// <summary>Turns the voice AI's summary into report table lines and copies reports to the clipboard.</summary>
public static class TabularSummary
{
    static readonly string[] Areas = ["Beschwerden und Verlauf", "Begleitbeschwerden", "Relevante Vorgeschichte", "Medikamente und Allergien", "Bisherige Maßnahmen", "Verneinte Beschwerden"];
    static readonly Regex Heading = new(@"(?<!\p{L})(" + string.Join("|", Areas.Select(Regex.Escape)) + @")\s*:", RegexOptions.IgnoreCase);

    /// <summary>"Heading: items" sections become "Bereich\tAngaben" table rows ("Area\t• item"); text without headings stays as it is.</summary>
    public static string Format(string summary)
    {
        var headings = Heading.Matches(summary).Cast<Match>().ToArray();
        if (headings.Length == 0) return summary.Trim();
        var text = new StringBuilder();
        var intro = summary[..headings[0].Index].Trim();
        if (intro.Length > 0) text.AppendLine(intro);
        text.AppendLine("Bereich\tAngaben");
        for (var i = 0; i < headings.Length; i++)
        {
            var start = headings[i].Index + headings[i].Length;
            var end = i + 1 < headings.Length ? headings[i + 1].Index : summary.Length;
            var area = Areas.First(a => a.Equals(headings[i].Groups[1].Value, StringComparison.OrdinalIgnoreCase));
            var items = summary[start..end].Split(['\n', '•'], StringSplitOptions.RemoveEmptyEntries)
                .Select(item => Regex.Replace(item, @"\s+", " ").Trim().TrimStart('-', ' ')).Where(item => item.Length > 0);
            foreach (var item in items)
            {
                text.AppendLine(area + "\t• " + item);
                area = "";
            }
        }
        return text.ToString().TrimEnd();
    }

    public static void Copy(string text) => Clipboard.SetText(text);
}
