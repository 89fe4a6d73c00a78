/*
 * Tests the summary formatting and two UI pieces. TabularSummary.Format turns "Heading: text" runs
 * into tab-separated rows, SummaryView renders such rows as an RTF table while keeping its plain
 * Text, and ConsentWarningDialog must return OK only through its acknowledge button. The form
 * tests run through Ui.Run.
 */
using System.Text.RegularExpressions;

namespace ANNA.Tests;

public class UiKitTests
{
    [Fact]
    public void VoiceSummaryHeadingsBecomeTableRows()
    {
        // "Verneinte Beschwerden:" follows "• Lichtscheu" on the same line, yet it must open a row
        // of its own. Each bullet gets its own line, with later bullets of a heading leaving the
        // first column empty, and text without bullets gets one added.
        var table = TabularSummary.Format("Beschwerden und Verlauf: Kopfschmerzen seit drei Tagen.\nBegleitbeschwerden: • Übelkeit • Lichtscheu Verneinte Beschwerden: Fieber.");
        Assert.Equal(string.Join(Environment.NewLine,
            "Bereich\tAngaben",
            "Beschwerden und Verlauf\t• Kopfschmerzen seit drei Tagen.",
            "Begleitbeschwerden\t• Übelkeit",
            "\t• Lichtscheu",
            "Verneinte Beschwerden\t• Fieber."), table);
        // Text with no known heading must come back unchanged.
        Assert.Equal("Keine Patientenantwort aufgezeichnet.", TabularSummary.Format("Keine Patientenantwort aufgezeichnet."));
    }

    [Fact]
    public void SummaryViewRendersReportTableAndKeepsText() => Ui.Run(() =>
    {
        const string report = "Anamnese\r\nBereich\tAngaben\r\nAllergien\t• Pollen {Birke}\r\n\t• Nüsse\r\n\r\nGesprächsverlauf";
        using var view = new SummaryView { Text = report, Font = new Font("Segoe UI", 12), Width = 600 };
        Assert.Equal(report, view.Text);
        // Three \trowd markers are expected: the header row, the Allergien row and its
        // continuation row.
        Assert.Equal(3, Regex.Matches(view.Rtf, @"\\trowd").Count);
        Assert.Contains(@"\b Allergien", view.Rtf);
        // Braces must be escaped, the umlaut must be written as \'e4, and lines outside the table
        // become plain paragraphs.
        Assert.Contains(@"Pollen \{Birke\}", view.Rtf);
        Assert.Contains(@"\pard Gespr\'e4chsverlauf\par", view.Rtf);
        view.Clear();
        Assert.DoesNotContain(@"\trowd", view.Rtf);
    });

    [Fact]
    public void ConsentWarningReturnsOkOnlyThroughItsButton() => Ui.Run(() =>
    {
        using (var closed = new ConsentWarningDialog(["Hausarztwechsel"]))
        {
            // Closing the dialog any other way must not give OK.
            closed.Shown += (_, _) => closed.Close();
            Assert.NotEqual(DialogResult.OK, closed.ShowDialog());
        }
        using var dialog = new ConsentWarningDialog(["Labor", "Hausarztwechsel"]);
        Assert.Contains("Hausarztwechsel", dialog.Controls.Find("consentWarningText", true).Single().Text);
        dialog.Shown += (_, _) => ((Button)dialog.Controls.Find("acknowledgeConsentWarning", true).Single()).PerformClick();
        Assert.Equal(DialogResult.OK, dialog.ShowDialog());
    });
}
