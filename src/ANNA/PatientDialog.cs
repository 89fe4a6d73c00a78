/*
 * Collects a patient's surname, first name, birth date and sex in a WinForms dialog, builds the
 * privacy notice and consent wording, records consent choices as a report carrying a SHA-256 of
 * the shown text, and animates a portrait by warping its head region. PatientDialog builds a
 * FormPatient from the trimmed inputs and exposes it only after its Validate call returns.
 * PracticePrivacy.Document joins Information, ConsentIntro and Choices, and PrivacyConsent reads
 * its bool array by the same indices as Choices. HeadPose.At gives a pose for a time, which
 * PortraitMotion.Draw applies to a bitmap, rebuilding its per-pixel weights only when frame size
 * or image bounds change.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ANNA;

public sealed class PatientDialog : Form
{
    /// <summary>
    /// Assigned only in the accept handler after validation succeeds, together with
    /// DialogResult.OK, so it stays null after cancelling or closing the window.
    /// </summary>
    public FormPatient Patient { get; private set; }

    public PatientDialog()
    {
        Text = "ANNA · Neuer Patient";
        Name = "patientDialog";
        Font = new("Segoe UI", 13);
        BackColor = AnnaTheme.Canvas;
        ClientSize = new(1120, 370);
        MinimumSize = new(620, 370);
        StartPosition = FormStartPosition.Manual;
        MaximizeBox = MinimizeBox = false;
        // Row 0 holds the heading, rows 1–2 and 3–4 hold label/input pairs, row 5 the validation
        // text and row 6 the buttons; the two 50 % columns put two fields side by side.
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new(20), ColumnCount = 2, RowCount = 7 };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 60));
        var heading = AnnaTheme.Label("Patient für die Anamnese", 18, true);
        heading.Name = "patientHeading";
        heading.Margin = Padding.Empty;
        root.Controls.Add(heading, 0, 0);
        root.SetColumnSpan(heading, 2);
        var surname = Input("patientLastName");
        var first = Input("patientFirstName");
        var birth = Input("patientBirthDate");
        birth.PlaceholderText = "TT.MM.JJJJ";
        birth.MaxLength = 10;
        var sex = new ComboBox { Name = "patientSex", DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat, Dock = DockStyle.Top };
        // Index 0 is a prompt, not a value, so the accept handler treats SelectedIndex 0 as no
        // selection and passes an empty string instead of this text.
        sex.Items.Add("Bitte auswählen");
        sex.Items.AddRange(FormPatient.SexOptions.Cast<object>().ToArray());
        sex.SelectedIndex = 0;
        // Heights for rows 1 to 6 in order: label 30, input 46, label 30, input 46, validation 40,
        // actions 72; the heading row was added first.
        foreach (var absolute in new[] { 30, 46, 30, 46, 40, 72 })
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, absolute));
        // Puts the caption in labelRow and the input directly below it in the same column; docking
        // and margins are set here, so callers only pass position.
        void Field(string caption, Control input, int column, int labelRow)
        {
            var label = AnnaTheme.Label(caption, 12, true);
            label.Margin = new(0, 0, 18, 4);
            root.Controls.Add(label, column, labelRow);
            input.Dock = DockStyle.Top;
            input.Margin = new(0, 0, 22, 8);
            root.Controls.Add(input, column, labelRow + 1);
        }

        Field("Nachname *", surname, 0, 1);
        Field("Vorname *", first, 1, 1);
        Field("Geburtsdatum *", birth, 0, 3);
        Field("Geschlecht *", sex, 1, 3);
        // Tab order runs left to right, then down, matching the grid placement above.
        surname.TabIndex = 0;
        first.TabIndex = 1;
        birth.TabIndex = 2;
        sex.TabIndex = 3;
        var error = AnnaTheme.Label("* Alle Angaben sind erforderlich.", 11, false);
        error.Name = "patientValidation";
        // Restores the neutral hint after a failed validation turned the label into a warning; any
        // edit to an input or the sex choice calls it.
        void ClearError()
        {
            error.Text = "* Alle Angaben sind erforderlich.";
            error.ForeColor = AnnaTheme.Ink;
        }
        root.Controls.Add(error, 0, 5);
        root.SetColumnSpan(error, 2);
        foreach (var input in new[] { surname, first, birth }) input.TextChanged += (_, _) => ClearError();
        sex.SelectedIndexChanged += (_, _) => ClearError();
        var actions = AnnaTheme.Actions();
        var accept = AnnaTheme.Button("Patient übernehmen", () =>
        {
            // Inputs are trimmed before validation, so whitespace-only entries arrive as empty
            // strings; the constructor takes first name before surname.
            var candidate = new FormPatient(
                first.Text.Trim(),
                surname.Text.Trim(),
                birth.Text.Trim(),
                sex.SelectedIndex > 0 ? sex.Text : "");
            // Validate signals bad input with ArgumentException, whose message is shown in the
            // warning colour while the dialog stays open; other exception types are not caught
            // here.
            try
            {
                candidate.Validate();
                // Patient is set only after Validate returns, so a rejected candidate never
                // becomes visible to the caller.
                Patient = candidate;
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (ArgumentException ex)
            {
                error.Text = ex.Message;
                error.ForeColor = AnnaTheme.Warning;
            }
        }, true);
        accept.Name = "acceptPatient";
        var cancel = AnnaTheme.Button("Abbrechen", () => { DialogResult = DialogResult.Cancel; Close(); }, false);
        cancel.Name = "cancelPatient";
        actions.Controls.Add(accept);
        actions.Controls.Add(cancel);
        root.Controls.Add(actions, 0, 6);
        root.SetColumnSpan(actions, 2);
        Controls.Add(root);
        // Enter runs the accept handler and Escape the cancel handler, so keyboard users reach the
        // same validation path as the mouse.
        AcceptButton = accept;
        CancelButton = cancel;
        StartupWindowActivation.Prepare(this);
        // Focus is requested on Shown because the text box cannot take focus before the form is
        // visible.
        Shown += (_, _) => surname.Focus();
    }

    /// <summary>
    /// Borderless white text box capped at 200 characters; the birth-date field lowers the cap to
    /// 10, which exactly fits the TT.MM.JJJJ pattern.
    /// </summary>
    static TextBox Input(string name) => new()
    {
        Name = name,
        BorderStyle = BorderStyle.None,
        BackColor = Color.White,
        MaxLength = 200,
        Font = new("Segoe UI", 15)
    };
    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // StartPosition is Manual, so without this call the dialog has no computed position; it
        // runs after base.OnLoad so Load handlers run first.
        TopInputDialog.Place(this);
    }

    void Cancel()
    {
        DialogResult = DialogResult.Cancel;
        Close();
    }
}
public sealed class PracticePrivacy
{
    /// <summary>
    /// Printed between Information and the list of Choices in Document.
    /// </summary>
    public const string ConsentIntro = "Ich willige ausdrücklich in die jeweils ausgewählte Übermittlung meiner Gesundheitsdaten ein. Sie erfolgt nur im für meine Behandlung erforderlichen Umfang und an die mit mir konkret abgestimmten Beteiligten. Die Einwilligungen gelten bis zu meinem Widerruf. Ich kann sie jederzeit ohne Begründung einzeln oder insgesamt gegenüber der Praxis für die Zukunft widerrufen. Die bisher rechtmäßige Verarbeitung bleibt davon unberührt. Gesetzliche Pflichten bestehen unabhängig davon fort.";
    /// <summary>
    /// These strings are interpolated into Information and can be replaced per instance; changing
    /// any of them changes the resulting document text.
    /// </summary>
    public string Practice { get; set; } = "Praxis Dr. Erika Beispiel";
    public string Address { get; set; } = "Beispielweg 1, 12345 Musterstadt";
    public string Contact { get; set; } = "Bitte wenden Sie sich an das Praxis-Team.";
    public string DataProtectionOfficer { get; set; } = "Datenschutzkontakt: über die oben genannte Praxis; sofern ein Datenschutzbeauftragter benannt ist, erhalten Sie dessen Kontaktdaten dort.";
    public string Providers { get; set; } = "Die konkret beteiligten Ärzte, Labore und weiteren Behandelnden werden im jeweiligen Behandlungsfall mit Ihnen abgestimmt. Auskünfte zu Empfängern erhalten Sie beim Praxis-Team.";
    public string Authority { get; set; } = "Landesbeauftragte für den Datenschutz Niedersachsen, Prinzenstraße 5, 30159 Hannover, poststelle@lfd.niedersachsen.de";
    /// <summary>
    /// Order matters: PrivacyConsent's bool array is read by the same index, and the text before
    /// the first colon serves as the short title in MissingTitles.
    /// </summary>
    public static readonly string[] Choices =
    [
        "Befunde einholen: Die Praxis darf meine behandlungsrelevanten Befunde und Berichte bei den mit mir benannten behandelnden Ärzten, Krankenhäusern und Laboren anfordern.",
        "Befunde weitergeben: Die Praxis darf erforderliche Behandlungsdaten und Befunde an die mit mir benannten weiterbehandelnden Ärzte und Leistungserbringer übermitteln.",
        "Labor: Die Praxis darf bei einer mit mir abgestimmten Laboruntersuchung meine Proben und erforderlichen Begleitdaten an das dafür benannte kooperierende Labor bzw. erforderliche Speziallabor übermitteln.",
        "Hausarztwechsel: Nach Benennung meiner neuen Hausarztpraxis darf die bisherige Praxis meine Behandlungsunterlagen dorthin übermitteln bzw. die neue Praxis sie dort anfordern."
    ];
    /// <summary>
    /// ReplaceLineEndings turns the raw literal's line breaks into the platform newline, so the
    /// result does not depend on how the source file stores line endings.
    /// </summary>
    public string Information() => $"""
Datenschutzinformation für den Fragebogen (Art. 13 DSGVO)
Verantwortlich: {Practice}, {Address}
Kontakt: {Contact}
{DataProtectionOfficer}

Wir erheben Ihre Angaben zur Vorbereitung, Durchführung und Dokumentation Ihrer Behandlung. Die medizinisch erforderliche Verarbeitung beruht auf Art. 6 Abs. 1 Buchst. b und c sowie Art. 9 Abs. 2 Buchst. h DSGVO in Verbindung mit § 22 Abs. 1 Nr. 1 Buchst. b BDSG und den ärztlichen Dokumentationspflichten. Freiwillige Datenübermittlungen beruhen, soweit erforderlich, auf Ihrer ausdrücklichen Einwilligung (Art. 6 Abs. 1 Buchst. a, Art. 9 Abs. 2 Buchst. a DSGVO; § 73 Abs. 1b SGB V).

Empfänger sind nur befugte Praxisbeschäftigte, konkret an Ihrer Behandlung beteiligte Ärzte und Labore sowie, soweit erforderlich, verpflichtete Dienstleister und gesetzlich berechtigte Stellen. {Providers} Es gibt keine pauschale Freigabe für beliebige Empfänger. Bei einem Hausarztwechsel wird die neue Praxis vor der Übermittlung mit Ihnen benannt.

Dieser schriftliche Fragebogen wird lokal ausgefüllt und automatisch verschlüsselt im Windows-Benutzerprofil der Praxis gespeichert. Es erfolgt keine Übertragung der Formularantworten an eine KI. Die Praxis übernimmt die geprüften Angaben in die Behandlungsdokumentation. Eine KI-gestützte Sprachbefragung ist ein anderer Modus und nicht Gegenstand dieser Einwilligungen. Im schriftlichen Modus finden keine Übermittlung in Drittländer, automatisierte Entscheidung oder Profiling statt.

Behandlungsunterlagen werden grundsätzlich zehn Jahre nach Abschluss der Behandlung aufbewahrt (§ 630f Abs. 3 BGB), gegebenenfalls aufgrund besonderer Vorschriften länger. Danach werden sie gelöscht, sofern kein rechtlicher Grund zur weiteren Aufbewahrung besteht. Das lokale Archiv bleibt beim Beenden oder Neustart erhalten; die Praxis ist für die Einhaltung der Aufbewahrungs- und Löschfristen verantwortlich. Bewusst exportierte PDF-/TXT-Dateien sind unverschlüsselte Kopien. Sie und die Zwischenablage oder Patientenakte sind gesondert zu behandeln.

Sie haben insbesondere Rechte auf Auskunft, Berichtigung, Löschung und Einschränkung der Verarbeitung sowie Datenübertragbarkeit, soweit die gesetzlichen Voraussetzungen erfüllt sind. Aufbewahrungspflichten können einer Löschung entgegenstehen. Ein Widerspruchsrecht besteht, soweit die Verarbeitung auf Art. 6 Abs. 1 Buchst. e oder f DSGVO beruht. Sie können sich bei einer Datenschutzaufsichtsbehörde beschweren, insbesondere: {Authority}

Die Angaben im Fragebogen sind freiwillig; Vorname, Nachname, Geburtsdatum und Geschlecht sind zur Zuordnung in diesem Formular erforderlich. Sie können den Fragebogen auch mit dem Praxis-Team ausfüllen oder Angaben persönlich mitteilen. Fehlende medizinisch notwendige Angaben können die Behandlung erschweren. Die nachfolgenden Einwilligungen sind freiwillig und einzeln wählbar. Eine Ablehnung verhindert weder das Abschließen des Fragebogens noch Ihre Behandlung. Ein erforderlicher Austausch wird dann im Einzelfall besprochen.
""".ReplaceLineEndings(Environment.NewLine);

    /// <summary>
    /// Appends the consent section with plain "\n" separators after the platform-newline
    /// Information text; if this string is recorded as PrivacyConsent.DocumentText, any change here
    /// changes its hash.
    /// </summary>
    public string Document() => Information() + "\n\nFreiwillige Einwilligungen zum Datenaustausch\n"
                                + ConsentIntro + "\n"
                                + string.Join("\n", Choices);
}

/// <summary>
/// Choices is an array, so record equality compares it by reference, not by content;
/// MissingChoicesReviewed defaults to false.
/// </summary>
public sealed record PrivacyConsent(bool[] Choices, DateTimeOffset RecordedAt, string DocumentText, string Signer, bool MissingChoicesReviewed = false)
{
    /// <summary>
    /// A false entry or an index past the end of the array counts as missing, because
    /// ElementAtOrDefault yields false there; for [true, false] the result is "Befunde
    /// weitergeben", "Labor", "Hausarztwechsel".
    /// </summary>
    public static string[] MissingTitles(bool[] choices) =>
        PracticePrivacy.Choices.Where((_, i) => !choices.ElementAtOrDefault(i))
            .Select(s => s.Split(':', 2)[0]).ToArray();
    /// <summary>
    /// Recomputed on every access: UTF-8 bytes of DocumentText hashed with SHA-256 and rendered as
    /// 64 upper-case hex characters.
    /// </summary>
    public string DocumentHash => Convert.ToHexString(
        System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(DocumentText)));
    /// <summary>
    /// Lists every entry of PracticePrivacy.Choices with its consent state, ignoring extra array
    /// entries; the list of missing titles is appended only when MissingChoicesReviewed is true,
    /// and lines are joined with CRLF.
    /// </summary>
    public string Report() => "Datenschutz und freiwillige Einwilligungen · Fassung 2026-10-24\r\n"
        + $"Erklärung abgegeben von: {Signer}\r\nZeitpunkt: {RecordedAt:dd.MM.yyyy HH:mm:ss zzz}\r\n"
        + string.Join("\r\n", PracticePrivacy.Choices.Select((text, i) =>
            "• " + (Choices.ElementAtOrDefault(i) ? "Eingewilligt: " : "Nicht eingewilligt: ") + text))
        + (MissingChoicesReviewed ?
           "\r\nHinweis auf fehlende Einwilligungen zur Kenntnis genommen. Bitte mit dem Praxis-Team klären: "
           + string.Join(", ", MissingTitles(Choices)) : "")
        + $"\r\nDokument-SHA256: {DocumentHash}\r\nVorgelegter Wortlaut:\r\n{DocumentText}";
}
/// <summary>
/// Gentle head motion over time, built from overlapping sine waves with periods
/// of a few seconds for the tilt angle and the horizontal and vertical offsets.
/// </summary>
internal readonly record struct HeadPose(float Degrees, float X, float Y)
{
    /// <summary>
    /// At 0 seconds every component is 0; the tilt stays within ±2.65 degrees, X within ±3 and Y
    /// within ±5.3, in units that Draw multiplies by the image scale.
    /// </summary>
    public static HeadPose At(double seconds) => new(
        2.1f * (float)Math.Sin(seconds * Math.PI * 2 / 6.8) + .55f * (float)Math.Sin(seconds * Math.PI * 2 / 11.3),
        3.0f * (float)Math.Sin(seconds * Math.PI * 2 / 5.9),
        4.5f * (float)Math.Sin(seconds * Math.PI * 2 / 4.7) + .8f * (float)Math.Sin(seconds * Math.PI * 2 / 2.1));
}

/// <summary>
/// Moves the head region of a portrait frame by a pose, rotating about a pivot
/// near the neck. Per-pixel weights fade smoothly outside the head area, so the
/// rest of the frame is copied unchanged.
/// </summary>
internal sealed class PortraitMotion
{
    /// <summary>
    /// Viewport and image bounds from the last Prepare call; together they decide whether the
    /// weight map can be reused.
    /// </summary>
    Size viewport;
    RectangleF imageBounds;
    PointF pivot;
    float scale;
    /// <summary>
    /// One blend weight per viewport pixel, row-major (index y * width + x), between 0 (unchanged)
    /// and 1 (fully moved).
    /// </summary>
    float[] weights = [];

    void Prepare(Size size, RectangleF bounds)
    {
        // Smoothstep on the clamped input: 0 at or below 0, 1 at or above 1, 0.5 at 0.5, with zero
        // slope at both ends.
        static float Fade(float value)
        {
            value = Math.Clamp(value, 0, 1);
            return value * value * (3 - 2 * value);
        }
        // Rebuilding costs one pass over every pixel, so identical size and bounds skip it.
        if (viewport == size && imageBounds == bounds) return;
        viewport = size;
        imageBounds = bounds;
        // Normalised coordinates use units in which the bounds width is 1312; a 656-pixel-wide
        // bounds gives scale 0.5 and puts the pivot at Left + 332.5, Top + 355.
        scale = bounds.Width / 1312;
        pivot = new(bounds.Left + 665 * scale, bounds.Top + 710 * scale);
        // checked throws OverflowException instead of allocating a wrong-sized array when width
        // times height exceeds int range.
        weights = new float[checked(size.Width * size.Height)];
        for (var y = 0; y < size.Height; y++)
        {
            var ny = (y - bounds.Top) / scale;
            // Full weight above normalised y 565, falling smoothly to zero at 810 and staying zero
            // below.
            var verticalFade = 1 - Fade((ny - 565) / 245);
            for (var x = 0; x < size.Width; x++)
            {
                var dx = Math.Abs((x - bounds.Left) / scale - 665);
                // Horizontal factor is 1 within 300 units of x 665 and 0 beyond 475; at 387.5
                // units Fade gives 0.5, so the weight is half the vertical factor.
                weights[y * size.Width + x] = verticalFade * (1 - Fade((dx - 300) / 175));
            }
        }
    }

    public unsafe void Draw(Bitmap source, Bitmap destination, RectangleF bounds, HeadPose pose)
    {
        // The viewport comes from the source size, so weight indices match source pixels;
        // destination is locked with the same rectangle and must be at least that size.
        Prepare(source.Size, bounds);
        var frame = new Rectangle(Point.Empty, source.Size);
        // Premultiplied 32-bit ARGB makes each pixel one uint with red at bit 16, green at 8 and
        // blue at 0, which Interpolate relies on.
        var readData = source.LockBits(frame, System.Drawing.Imaging.ImageLockMode.ReadOnly,
            System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        try
        {
            // Nested try blocks ensure the source is unlocked even if locking the destination
            // throws.
            var writeData = destination.LockBits(frame, System.Drawing.Imaging.ImageLockMode.WriteOnly,
                System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            try
        {
            var width = source.Width;
            var height = source.Height;
            var angle = pose.Degrees * MathF.PI / 180;
            var c = MathF.Cos(angle);
            var s = MathF.Sin(angle);
            var dx = pose.X * scale;
            var dy = pose.Y * scale;
            for (var y = 0; y < height; y++)
            {
                var destinationRow = (uint*)((byte*)writeData.Scan0 + y * writeData.Stride);
                var sourceRow = (uint*)((byte*)readData.Scan0 + y * readData.Stride);
                // Each row is copied first, so pixels skipped by the weight test keep their
                // original value.
                Buffer.MemoryCopy(sourceRow, destinationRow, width * 4L, width * 4L);
                for (var x = 0; x < width; x++)
                {
                    var weight = weights[y * width + x];
                    if (weight <= .0001f) continue;
                    var px = x - pivot.X - dx;
                    var py = y - pivot.Y - dy;
                    // Sample the source backwards through the rotation about the pivot, blended by the weight.
                    var sx = Math.Clamp(x + weight * (pivot.X + (c * px + s * py) - x), 0f, width - 1.001f);
                    // The same margin keeps top + 1 below the last row, so the below pointer stays
                    // in range.
                    var sy = Math.Clamp(y + weight * (pivot.Y + (-s * px + c * py) - y), 0f, height - 1.001f);
                    var left = (int)sx;
                    var top = (int)sy;
                    var current = (uint*)((byte*)readData.Scan0 + top * readData.Stride) + left;
                    var below = (uint*)((byte*)readData.Scan0 + (top + 1) * readData.Stride) + left;
                    // Fractions are quantised to 0–256; the four kernel weights always sum to
                    // 65536, so Interpolate shifts right by 16. With fx 128 and fy 0 the result is
                    // the average of the two horizontal neighbours.
                    var fx = (uint)((sx - left) * 256);
                    var fy = (uint)((sy - top) * 256);
                    var k00 = (256 - fx) * (256 - fy);
                    var k10 = fx * (256 - fy);
                    var k01 = (256 - fx) * fy;
                    var k11 = fx * fy;
                    uint Interpolate(int shift) => (((current[0] >> shift) & 255) * k00
                        + ((current[1] >> shift) & 255) * k10
                        + ((below[0] >> shift) & 255) * k01
                        + ((below[1] >> shift) & 255) * k11) >> 16;
                    // Alpha is forced to fully opaque and each channel is rebuilt from its own
                    // interpolated byte.
                    destinationRow[x] = 0xff000000u | (Interpolate(16) << 16) | (Interpolate(8) << 8) | Interpolate(0);
                }
            }
            }
            finally { destination.UnlockBits(writeData); }
        }
        finally { source.UnlockBits(readData); }
    }
}
