/*
 * Collects shared UI helpers: theme colours and factories for labels, buttons and action rows,
 * FitQuestion for shrinking a label's font to its text, the logo and icon drawn in code, a control
 * that shows the logo scaled, the version read from the assembly, and helpers that bring a window
 * forward or place a dialog at the top of the screen. The icon is created on first use and cached;
 * FitQuestion keeps each label's first font in a weak table so repeated fits always start from it.
 */
using System.Drawing.Drawing2D;
using System.Runtime.CompilerServices;

namespace ANNA;

/// <summary>Colours, labels and buttons shared by all ANNA windows.</summary>
public static class AnnaTheme
{
    public static readonly Color Canvas = Color.FromArgb(246, 249, 250), Ink = Color.FromArgb(31, 41, 51), Muted = Color.FromArgb(98, 112, 124),
        Accent = Color.FromArgb(0, 122, 135), Soft = Color.FromArgb(228, 240, 242), Warning = Color.Firebrick;
    /// <summary>
    /// Weak keys let an entry disappear with its label.
    /// </summary>
    static readonly ConditionalWeakTable<Label, Font> designed = new();

    public static Label Label(string text, float points, bool bold = false) => new()
    {
        Text = text, Font = new("Segoe UI", points, bold ? FontStyle.Bold : FontStyle.Regular), ForeColor = Ink,
        AutoSize = false, Dock = DockStyle.Fill
    };

    public static Button Button(string text, Action action, bool primary = false)
    {
        var button = new Button
        {
            Text = text, AutoSize = true, MinimumSize = new(120, 54), Padding = new(14, 6, 14, 6), Margin = new(0, 0, 12, 8),
            FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand, UseVisualStyleBackColor = false,
            BackColor = primary ? Accent : Color.White, ForeColor = primary ? Color.White : Ink
        };
        // Only primary buttons get a bold 12 pt font; others keep the inherited font.
        if (primary) button.Font = new("Segoe UI", 12, FontStyle.Bold);
        button.FlatAppearance.BorderColor = primary ? Accent : Color.FromArgb(190, 204, 209);
        // Runs on every click; callers may pass an empty action and attach their own Click handler
        // instead.
        button.Click += (_, _) => action();
        return button;
    }

    public static FlowLayoutPanel Actions() => new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = true, Margin = Padding.Empty };

    /// <summary>Shrinks the label's font (never above the size it was created with) until its text fits.</summary>
    public static void FitQuestion(Label label)
    {
        if (label.Width < 20 || label.Height < 10) return;
        // Stores the label's current font on the first call only, so a grown label can return to
        // that size later.
        var original = designed.GetValue(label, l => l.Font);
        var size = original.Size;
        // Steps down one point until the text fits; if nothing fits, size ends at 8. Example: 20
        // pt that first fits at 16 gives 16.
        for (; size > 8; size--)
        {
            using var font = new Font(original.FontFamily, size, original.Style, original.Unit);
            // The unlimited height lets word wrap report the full text height; the 8 and 4 px
            // leave a margin.
            if (TextRenderer.MeasureText(label.Text, font, new(label.Width - 8, int.MaxValue), TextFormatFlags.WordBreak).Height <= label.Height - 4) break;
        }
        // Leaves the font alone when the size is unchanged, avoiding a new font and a relayout.
        if (Math.Abs(label.Font.Size - size) < .1) return;
        var previous = label.Font;
        label.Font = size == original.Size ? original : new Font(original.FontFamily, size, original.Style, original.Unit);
        // The original stays in the table and in use elsewhere, so only fonts created here are
        // disposed.
        if (previous != original) previous.Dispose();
    }
}

/// <summary>The ANNA logo and program icon. The artwork is drawn here (placeholder for the brand art).</summary>
public static class AnnaBrand
{
    static Icon? icon;

    /// <summary>
    /// Created on first use and reused for every form.
    /// </summary>
    public static void ApplyIcon(Form form) => form.Icon = icon ??= CreateIcon();

    /// <summary>A new logo image with transparent background; the caller disposes it.</summary>
    public static Image Logo()
    {
        var logo = new Bitmap(640, 200, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(logo);
        DrawBadge(g, new(10, 10, 180, 180));
        using var font = new Font("Segoe UI", 120, FontStyle.Bold, GraphicsUnit.Pixel);
        using var ink = new SolidBrush(AnnaTheme.Ink);
        // The word sits right of the badge, vertically centred in its 430 px box.
        g.DrawString("ANNA", font, ink, new RectangleF(205, 0, 430, 200), new StringFormat { LineAlignment = StringAlignment.Center });
        return logo;
    }

    static Icon CreateIcon()
    {
        using var image = new Bitmap(64, 64, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(image)) DrawBadge(g, new(2, 2, 60, 60));
        return Icon.FromHandle(image.GetHicon());
    }

    static void DrawBadge(Graphics g, Rectangle bounds)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        using var accent = new SolidBrush(AnnaTheme.Accent);
        g.FillEllipse(accent, bounds);
        // The letter is 62% of the badge height.
        using var font = new Font("Segoe UI", bounds.Height * .62f, FontStyle.Bold, GraphicsUnit.Pixel);
        g.DrawString("A", font, Brushes.White, bounds, new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center });
    }
}

/// <summary>Header control that shows the ANNA logo scaled to its size.</summary>
public sealed class AnnaLogoView : Control
{
    readonly Image logo = AnnaBrand.Logo();

    public AnnaLogoView() => SetStyle(Painting.Styles, true);

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        // Fits the whole 640×200 logo while keeping its ratio; a 320×200 area gives scale 0.5,
        // drawn 320×100 at y 50.
        var scale = Math.Min((float)ClientSize.Width / logo.Width, (float)ClientSize.Height / logo.Height);
        // Zero when the control has no width or height.
        if (scale <= 0) return;
        e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
        e.Graphics.DrawImage(logo, 0, (ClientSize.Height - logo.Height * scale) / 2, logo.Width * scale, logo.Height * scale);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) logo.Dispose();
        base.Dispose(disposing);
    }
}

/// <summary>Program version from the assembly version: release (major.minor) and build.</summary>
public static class AppVersion
{
    public static Version Number => typeof(AppVersion).Assembly.GetName().Version!;
    public static string Release => Number.ToString(2);
    /// <summary>
    /// Version.Build is -1 when undefined; that case shows as 0.
    /// </summary>
    public static int Build => Math.Max(0, Number.Build);
    public static string Display => "Version " + Release + " · Build " + Build;
}

/// <summary>Brings ANNA's windows to the front at start and when a second start asks for the running window.</summary>
public static class StartupWindowActivation
{
    public static void Prepare(Form form) => form.Shown += (_, _) => BringForward(form);

    public static void BringForward(Form form)
    {
        if (form.IsDisposed) return;
        // Restores a minimized window first so activation shows it.
        if (form.WindowState == FormWindowState.Minimized) form.WindowState = FormWindowState.Normal;
        var topMost = form.TopMost;
        // Setting TopMost and restoring its old value raises the window above others without
        // leaving it top-most.
        form.TopMost = true;
        form.TopMost = topMost;
        form.BringToFront();
        form.Activate();
    }
}

/// <summary>Places an input dialog at the top of the screen so that the tablet's on-screen keyboard leaves it visible.</summary>
public static class TopInputDialog
{
    public static void Place(Form form)
    {
        // Uses the owner's screen when there is an owner, otherwise the form's own.
        var area = Screen.FromControl(form.Owner ?? form).WorkingArea;
        form.Size = new(Math.Min(form.Width, area.Width), Math.Min(form.Height, area.Height));
        // Shrunk to the work area, centred horizontally and aligned to its top; a 600 px form in a
        // 1280 px area at left 0 lands at x 340.
        form.Location = new(area.Left + (area.Width - form.Width) / 2, area.Top);
    }
}
