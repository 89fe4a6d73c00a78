/*
 * Exports an anamnesis record as either a UTF-8 text file or a paginated A4 PDF. AskExport shows a
 * save dialog with a name from FileName, then calls Write and turns I/O, access, argument and
 * invalid-operation failures into a message box. Write validates the patient and writes to a
 * uniquely named temporary file beside the target, moves it over the target only after success,
 * and deletes any leftover temporary file. WritePdf installs a shared font resolver once, lays out
 * the report line by line with its own wrapping and page breaks, and adds footers after all pages
 * exist so that the page total is known.
 */
using System.Text;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace ANNA;

public static class AnamnesisExport
{
    /// <summary>
    /// Guards the one-time assignment of the process-wide GlobalFontSettings.FontResolver, so that
    /// concurrent PDF exports do not race on it.
    /// </summary>
    private static readonly object fontLock = new();

    public static string FileName(FormPatient patient)
    {
        // Trims, keeps at most 70 characters and replaces invalid file-name and control characters
        // with '_', e.g. "Meier/Schulz" becomes "Meier_Schulz".
        string Safe(string value) => new(value.Trim().Take(70).Select(c => Path.GetInvalidFileNameChars().Contains(c) || char.IsControl(c) ? '_' : c).ToArray());
        patient.Validate();
        // Accepts both "1.2.1980" and "01.02.1980" and normalizes either to "01.02.1980"; any
        // other form throws FormatException.
        var date = DateTime.ParseExact(patient.BirthDate, ["d.M.yyyy", "dd.MM.yyyy"], System.Globalization.CultureInfo.GetCultureInfo("de-DE"), System.Globalization.DateTimeStyles.None).ToString("dd.MM.yyyy");
        return $"{Safe(patient.LastName)}-{Safe(patient.FirstName)}-{date}";
    }

    public static void AskExport(IWin32Window owner, AnamnesisRecord record)
    {
        using var dialog = new SaveFileDialog
        {
            Title = "Anamnese als PDF oder TXT exportieren (unverschlüsselte Kopie)",
            FileName = FileName(record.Patient),
            Filter = "PDF-Dokument (*.pdf)|*.pdf|Textdatei (*.txt)|*.txt",
            AddExtension = true,
            DefaultExt = "pdf",
            OverwritePrompt = true
        };
        // A cancelled dialog writes nothing.
        if (dialog.ShowDialog(owner) != DialogResult.OK) return;
        // Only the listed exception types are shown to the user; any other exception propagates to
        // the caller.
        try { Write(dialog.FileName, record); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException)
        { MessageBox.Show(owner, "Die Datei konnte nicht exportiert werden. " + ex.Message, "ANNA"); }
    }

    public static void Write(string path, AnamnesisRecord record)
    {
        string extension = Path.GetExtension(path).ToLowerInvariant();
        // The extension check ignores case, so ".PDF" is accepted; any other type throws
        // ArgumentException, which AskExport reports.
        if (extension is not (".pdf" or ".txt")) throw new ArgumentException("Bitte PDF oder TXT als Dateityp wählen.");
        record.Patient.Validate();
        // The temporary file sits in the target's folder, so a failed write leaves any existing
        // target file untouched until the final move.
        string temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // Line endings become the platform newline, and UTF8Encoding(true) writes a byte-order
            // mark.
            if (extension == ".txt") File.WriteAllText(temporaryPath, record.Report.ReplaceLineEndings(Environment.NewLine), new UTF8Encoding(true));
            else WritePdf(temporaryPath, record);
            // After a successful overwrite-move the temporary file no longer exists, so the
            // finally block has nothing to delete.
            File.Move(temporaryPath, path, true);
        }
        finally { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); }
    }

    /// <summary>
    /// Maps only the family "AnnaSegoe" to a real bold or regular face and passes italic as a
    /// simulation flag; other families resolve to null. GetFont reads the matching Segoe UI file
    /// from the Windows fonts folder and throws if it is missing.
    /// </summary>
    private sealed class AnnaFontResolver : IFontResolver
    {
        public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic) =>
            familyName != "AnnaSegoe" ? null : new FontResolverInfo(bold ? "AnnaBold" : "AnnaRegular", false, italic);
        public byte[] GetFont(string faceName) => File.ReadAllBytes(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), faceName == "AnnaBold" ? "segoeuib.ttf" : "segoeui.ttf"));
    }

    private static void WritePdf(string path, AnamnesisRecord record)
    {
        // ??= keeps any resolver that is already registered and installs this one only when none
        // is set.
        lock (fontLock) GlobalFontSettings.FontResolver ??= new AnnaFontResolver();
        var document = new PdfDocument();
        var regular = new XFont("AnnaSegoe", 10.5);
        var bold = new XFont("AnnaSegoe", 10.5, XFontStyleEx.Bold);
        var title = new XFont("AnnaSegoe", 18, XFontStyleEx.Bold);
        var small = new XFont("AnnaSegoe", 8.5);
        var accent = new XSolidBrush(XColor.FromArgb(16, 117, 110));
        // These are shared with NewPage and Wrap; NewPage must run before anything is drawn or
        // measured.
        PdfPage page = null!; XGraphics graphics = null!; double y = 0;
        // Disposes the previous page's graphics, adds an A4 page with header (kind, start time,
        // complete or interim status, rule at 88 pt), and resets y to 106. Margins are 46 pt per
        // side, hence the recurring width minus 92.
        void NewPage()
        {
            graphics?.Dispose();
            page = document.AddPage(); page.Size = PdfSharp.PageSize.A4;
            graphics = XGraphics.FromPdfPage(page);
            graphics.DrawString(record.Kind, title, accent, new XRect(46, 32, page.Width.Point - 92, 28), XStringFormats.TopLeft);
            graphics.DrawString(record.StartedAt.ToString("dd.MM.yyyy HH:mm") + (record.Complete ? " | abgeschlossen" : " | Zwischenstand"), small, XBrushes.Gray, new XPoint(46, 78));
            graphics.DrawLine(new XPen(XColor.FromArgb(215, 225, 226), .6), 46, 88, page.Width.Point - 46, 88);
            y = 106;
        }
        // Finds the longest prefix that fits, backs up to its last space, and avoids ending on a
        // high surrogate so an emoji pair stays together.
        List<string> Wrap(string value, XFont face, double available)
        {
            var result = new List<string>();
            while (value.Length > 0)
            {
                int count = value.Length;
                if (graphics.MeasureString(value, face).Width > available)
                {
                    int low = 1, high = value.Length;
                    // Rounding the candidate up lets low advance; low never drops below 1, so even
                    // an over-wide single character makes progress.
                    while (low < high) { int candidate = (low + high + 1) / 2; if (graphics.MeasureString(value[..candidate], face).Width <= available) low = candidate; else high = candidate - 1; }
                    count = low;
                    // Searches backward across the whole prefix; a space at index 0 is ignored,
                    // and the space found starts the remainder, which is trimmed below.
                    int space = value.LastIndexOf(' ', count - 1, count); if (space > 0) count = space;
                    // A line-based wrap may otherwise split an emoji into a visible replacement character.
                    if (count < value.Length && count > 1 && char.IsHighSurrogate(value[count - 1])) count--;
                }
                result.Add(value[..count]); value = value[count..].TrimStart();
            }
            return result;
        }
        try
        {
            // Calling FileName here validates the patient before any drawing.
            document.Info.Title = "Anamnese - " + FileName(record.Patient); document.Info.Creator = "Praxisdokumentation"; NewPage();
            foreach (string original in record.Report.ReplaceLineEndings("\n").Split('\n'))
            {
                // The panel preview separates displayed questions from patient answers with a tab.
                // On PDF, that becomes a compact two-column table instead of a wide gap in one line.
                int tabulation = original.IndexOf('\t');
                // The question cell takes 28 % of the content width (about 141 of 503 pt on A4),
                // with 7 pt padding on each side of both cells.
                if (tabulation >= 0)
                {
                    double tableWidth = page.Width.Point - 92, questionWidth = tableWidth * .28;
                    var question = Wrap(original[..tabulation], bold, questionWidth - 14);
                    var answer = Wrap(original[(tabulation + 1)..], regular, tableWidth - questionWidth - 14);
                    // The shorter column stays blank in the extra rows.
                    int rows = Math.Max(question.Count, answer.Count);
                    for (int visibleRow = 0; visibleRow < rows;)
                    {
                        // Rows are 15.5 pt, each box adds 12 pt of padding, and the bottom margin
                        // is 48 pt; if not even one row fits, a new page starts.
                        if (y + 15.5 + 12 > page.Height.Point - 48) NewPage();
                        // Draws as many rows as fit, at least one, so long answers split into
                        // boxes across pages. Example: y = 700 on an 842 pt page gives (842 − 48 −
                        // 700 − 12) / 15.5 ≈ 5.3, so 5 rows and an 89.5 pt box.
                        int count = Math.Min(rows - visibleRow, Math.Max(1, (int)((page.Height.Point - 48 - y - 12) / 15.5)));
                        double height = count * 15.5 + 12;
                        var border = new XPen(XColor.FromArgb(215, 225, 226), .6);
                        graphics.DrawRectangle(border, new XSolidBrush(XColor.FromArgb(239, 247, 246)), 46, y, questionWidth, height);
                        graphics.DrawRectangle(border, 46 + questionWidth, y, tableWidth - questionWidth, height);
                        for (int i = 0; i < count; i++)
                        {
                            if (visibleRow + i < question.Count) graphics.DrawString(question[visibleRow + i], bold, XBrushes.Black, new XRect(53, y + 6 + i * 15.5, questionWidth - 14, 15.5), XStringFormats.TopLeft);
                            if (visibleRow + i < answer.Count) graphics.DrawString(answer[visibleRow + i], regular, XBrushes.Black, new XRect(46 + questionWidth + 7, y + 6 + i * 15.5, tableWidth - questionWidth - 14, 15.5), XStringFormats.TopLeft);
                        }
                        // Any remaining rows loop back and, having no room left, trigger NewPage.
                        y += height; visibleRow += count;
                    }
                    continue;
                }
                // Short lines ending in ':' count as headings: they are drawn bold with 2 pt extra
                // space after.
                bool isTitle = original.Length > 0 && original.Length < 105 && original.EndsWith(':');
                // Refused consent is detected after leading spaces and bullets and drawn bold in
                // red.
                bool deniedConsent = original.TrimStart([' ', '•']).StartsWith("Nicht eingewilligt:", StringComparison.Ordinal);
                var brush = deniedConsent ? XBrushes.Firebrick : XBrushes.Black;
                var font = isTitle || deniedConsent ? bold : regular; var line = original.Replace("–", "-").Replace("—", "-").Replace('\t', ' ');
                // An empty line adds only an 8 pt gap instead of a full text line.
                if (line.Length == 0) { y += 8; continue; }
                // Same wrapping as Wrap, but over the full content width; do-while draws at least
                // one segment.
                do
                {
                    int count = line.Length; double available = page.Width.Point - 92;
                    if (graphics.MeasureString(line, font).Width > available)
                    {
                        int low = 1, high = line.Length;
                        while (low < high) { int candidate = (low + high + 1) / 2; if (graphics.MeasureString(line[..candidate], font).Width <= available) low = candidate; else high = candidate - 1; }
                        count = low;
                        int space = line.LastIndexOf(' ', Math.Max(0, count - 1), count); if (space > 0) count = space;
                        // A line-based wrap may otherwise split an emoji into a visible replacement character.
                        if (count < line.Length && count > 0 && char.IsHighSurrogate(line[count - 1])) count--;
                    }
                    if (y + 15.5 > page.Height.Point - 48) NewPage();
                    graphics.DrawString(line[..count], font, brush, new XRect(46, y, available, 15.5), XStringFormats.TopLeft); y += 15.5; line = line[count..].TrimStart();
                }
                while (line.Length > 0);
                if (isTitle) y += 2;
            }
            // The last page's graphics must be released before the pages are reopened for footers.
            graphics?.Dispose();
            // Footers are drawn only now because "Seite n / total" needs the final page count;
            // Append draws over the existing content.
            for (int pageIndex = 0; pageIndex < document.PageCount; pageIndex++)
            {
                var pdfPage = document.Pages[pageIndex];
                using var footer = XGraphics.FromPdfPage(pdfPage, XGraphicsPdfPageOptions.Append);
                footer.DrawString("Vertrauliche Patientenangaben | ärztlich zu prüfen", small, XBrushes.Gray, new XPoint(46, pdfPage.Height.Point - 28));
                footer.DrawString($"Seite {pageIndex + 1} / {document.PageCount}", small, XBrushes.Gray, new XRect(46, pdfPage.Height.Point - 39, pdfPage.Width.Point - 92, 14), XStringFormats.TopRight);
            }
            document.Save(path);
        }
        finally { document?.Dispose(); }
    }
}
