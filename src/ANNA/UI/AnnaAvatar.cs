/*
 * Paints the portrait in layers: Prepare renders the unchanging art into still once per size, each
 * paint copies it into frame and adds eyes and mouth for the current time, PortraitMotion maps
 * frame into moved with the head pose for that time, and moved goes to the screen with an optional
 * thought bubble on top. A 33 ms timer runs only while the handle exists and the control is
 * visible; each tick eases the mouth toward the playback level and invalidates. PreviewTime and
 * PreviewMouthOpening replace clock and mouth so a frame can be reproduced exactly.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace ANNA;

/// <summary>
/// ANNA's portrait, animated locally: gentle head motion, blinking, lips that follow the speech
/// playback and a thought bubble while ANNA chooses the next question. Drawn in the 1312 px wide
/// coordinate space of the portrait art that PortraitMotion expects.
/// </summary>
public sealed class AnnaAvatar : Control
{
    /// <summary>
    /// Loaded once and shared by every instance.
    /// </summary>
    static readonly Bitmap Portrait = LoadPortrait();
    static readonly Color Skin = Color.FromArgb(241, 204, 178), Hair = Color.FromArgb(92, 60, 42), Lips = Color.FromArgb(170, 74, 88);
    /// <summary>
    /// About 30 ticks per second.
    /// </summary>
    readonly System.Windows.Forms.Timer timer = new() { Interval = 33 };
    readonly Stopwatch clock = Stopwatch.StartNew();
    readonly PortraitMotion motion = new();
    /// <summary>
    /// Three layers the size of the control, rebuilt by Prepare after a resize and disposed with
    /// the control.
    /// </summary>
    Bitmap? still, frame, moved;
    /// <summary>
    /// Where the 1312×1640 art sits in control pixels, centred at a uniform scale.
    /// </summary>
    RectangleF bounds;
    SpeechPlayback? playback;
    float opening;
    double lastTick;

    public AnnaAvatar()
    {
        Name = "annaAvatar";
        AccessibleName = "ANNA";
        Dock = DockStyle.Fill;
        // The art's corner colour fills the margins around the centred art.
        BackColor = Portrait.GetPixel(0, 0);
        // With Opaque and no background erase, OnPaint must cover every pixel, which the full-size
        // moved image does.
        SetStyle(ControlStyles.Opaque | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        timer.Tick += (_, _) => Tick();
    }

    /// <summary>Fixed animation time in seconds for deterministic preview frames.</summary>
    public double? PreviewTime { get; set { field = value; Invalidate(); } }
    public float? PreviewMouthOpening { get; set { field = value; Invalidate(); } }
    public bool Thinking { get; private set; }
    public float MouthOpening => PreviewMouthOpening ?? opening;
    public long AnimationFrames { get; private set; }
    public bool AnimationRunning => timer.Enabled;
    /// <summary>
    /// Example: a 1000×800 control gives a bubble at (630, 24) sized 340×120.
    /// </summary>
    public Rectangle ThoughtBubbleBounds => Rectangle.Round(new RectangleF(Width * .63f, Height * .03f, Width * .34f, Height * .15f));

    public void SetThinking(bool thinking)
    {
        Thinking = thinking;
        Invalidate();
    }

    public void SetSpeechPlayback(SpeechPlayback? value)
    {
        playback = value;
        // The mouth closes at once instead of easing shut over the next ticks.
        if (value == null) opening = 0;
        Invalidate();
    }

    static Bitmap LoadPortrait()
    {
        using var stream = typeof(AnnaAvatar).Assembly.GetManifestResourceStream("ANNA.Assets.AnnaPortrait.png")!;
        using var image = Image.FromStream(stream);
        // The copy detaches the image from the stream, which GDI+ otherwise needs open for the
        // image's lifetime.
        return new Bitmap(image);
    }

    void Tick()
    {
        AnimationFrames++;
        var now = clock.Elapsed.TotalSeconds;
        // Lips follow the level with a time constant of 50 ms, whatever the timer's actual pace.
        var target = playback?.Level ?? 0;
        // Example: with a 33 ms tick the old value keeps exp(-0.66) ≈ 0.52 of its weight, so
        // opening 0 toward level 0.8 becomes about 0.39.
        opening = target + (opening - target) * (float)Math.Exp(-(now - lastTick) / .05);
        // Snapping to zero makes DrawFace use the closed-lips arc rather than a thin open ellipse.
        if (opening < .01f) opening = 0;
        lastTick = now;
        Invalidate();
    }

    void UpdateTimer(bool running)
    {
        timer.Enabled = running;
        // Mono tells a control when a parent is shown, but not when it is hidden.
        for (var parent = Parent; parent != null; parent = parent.Parent)
        {
            // Unsubscribing from every ancestor first keeps the handler from being added twice and
            // leaves it attached only while the timer runs.
            parent.VisibleChanged -= ParentVisibleChanged;
            if (running) parent.VisibleChanged += ParentVisibleChanged;
        }
    }

    void ParentVisibleChanged(object? sender, EventArgs e) => UpdateTimer(IsHandleCreated && Visible);

    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        UpdateTimer(IsHandleCreated && Visible);
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // The handle now exists, so only Visible decides.
        UpdateTimer(Visible);
    }

    protected override void OnHandleDestroyed(EventArgs e)
    {
        base.OnHandleDestroyed(e);
        UpdateTimer(false);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        if (Width < 2 || Height < 2) return;
        var time = PreviewTime ?? clock.Elapsed.TotalSeconds;
        // Also true on the first paint, when still is null.
        if (still?.Size != Size) Prepare();
        using (var graphics = Graphics.FromImage(frame!))
        {
            graphics.DrawImageUnscaled(still!, 0, 0);
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.TranslateTransform(bounds.X, bounds.Y);
            // Uses the same factor Prepare used, since bounds.Width is 1312 times that scale.
            graphics.ScaleTransform(bounds.Width / 1312, bounds.Width / 1312);
            DrawFace(graphics, time);
        }
        // The face is finished in frame first, so it receives the same pose as the rest of the
        // head.
        motion.Draw(frame!, moved!, bounds, HeadPose.At(time));
        e.Graphics.DrawImageUnscaled(moved!, 0, 0);
        // Drawn straight on the control after the moved image, so it is not part of frame.
        if (Thinking) DrawThoughtBubble(e.Graphics, time);
    }

    /// Renders the parts that never change: room, body, head, hair, brows and nose.
    void Prepare()
    {
        foreach (var old in new[] { still, frame, moved }) old?.Dispose();
        still = new Bitmap(Width, Height, PixelFormat.Format32bppPArgb);
        frame = new Bitmap(Width, Height, PixelFormat.Format32bppPArgb);
        moved = new Bitmap(Width, Height, PixelFormat.Format32bppPArgb);
        // Example: a 656×1000 control gives scale min(0.5, 0.61) = 0.5 and bounds (0, 90, 656,
        // 820).
        var scale = Math.Min(Width / 1312f, Height / 1640f);
        bounds = new RectangleF((Width - 1312 * scale) / 2, (Height - 1640 * scale) / 2, 1312 * scale, 1640 * scale);
        using var graphics = Graphics.FromImage(still);
        graphics.Clear(BackColor);
        graphics.DrawImage(Portrait, bounds);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.TranslateTransform(bounds.X, bounds.Y);
        graphics.ScaleTransform(scale, scale);
        using var hair = new SolidBrush(Hair);
        using var skin = new SolidBrush(Skin);
        using var blouse = new SolidBrush(Color.FromArgb(47, 127, 134));
        using var line = new Pen(Color.FromArgb(120, 80, 60), 9) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        graphics.FillEllipse(hair, 425, 110, 480, 600);
        graphics.FillRectangle(skin, 605, 580, 120, 300);
        graphics.FillEllipse(blouse, 210, 830, 910, 1100);
        graphics.FillEllipse(skin, 575, 800, 180, 120);
        graphics.FillEllipse(skin, 490, 170, 350, 480);
        graphics.FillPie(hair, 480, 140, 370, 260, 180, 180);
        graphics.DrawArc(line, 560, 355, 80, 30, 200, 140);
        graphics.DrawArc(line, 690, 355, 80, 30, 200, 140);
        graphics.DrawArc(line, 645, 440, 40, 50, 20, 140);
    }

    void DrawFace(Graphics graphics, double time)
    {
        using var ink = new SolidBrush(Color.FromArgb(60, 40, 32));
        using var lid = new Pen(Color.FromArgb(60, 40, 32), 7) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        // In every 4-second cycle the eyes close from 3.05 s to 3.3 s, a quarter-second blink.
        var blinking = time % 4 is >= 3.05 and < 3.3;
        // Eye centres in art coordinates.
        foreach (var x in new[] { 600f, 730f })
        {
            if (blinking)
            {
                graphics.DrawArc(lid, x - 32, 395, 64, 24, 10, 160);
                continue;
            }
            graphics.FillEllipse(Brushes.White, x - 32, 395, 64, 34);
            graphics.FillEllipse(ink, x - 15, 397, 30, 30);
        }
        var mouth = MouthOpening;
        using var lips = new Pen(Lips, 9) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        if (mouth <= 0)
        {
            graphics.DrawArc(lips, 615, 505, 100, 40, 20, 140);
            return;
        }
        using var inside = new SolidBrush(Color.FromArgb(107, 35, 48));
        // Height runs from 10 just above zero to 80 at full opening, centred on y 535; an opening
        // of 0.5 gives 45.
        var height = 10 + 70 * mouth;
        graphics.FillEllipse(inside, 620, 535 - height / 2, 90, height);
        graphics.DrawEllipse(lips, 620, 535 - height / 2, 90, height);
    }

    void DrawThoughtBubble(Graphics graphics, double time)
    {
        var bubble = ThoughtBubbleBounds;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using var outline = new Pen(Color.FromArgb(170, 190, 196), 2);
        var size = bubble.Height / 7f;
        // Two small circles of growing size lead from below-left up to the bubble.
        foreach (var (x, y, radius) in new[] { (bubble.Left + size, bubble.Bottom + size * 1.2f, size * .55f), (bubble.Left + size * 2.2f, bubble.Bottom - size * .1f, size * .85f) })
        {
            graphics.FillEllipse(Brushes.White, x - radius, y - radius, radius * 2, radius * 2);
            graphics.DrawEllipse(outline, x - radius, y - radius, radius * 2, radius * 2);
        }
        graphics.FillEllipse(Brushes.White, bubble);
        graphics.DrawEllipse(outline, bubble);
        for (var dot = 0; dot < 3; dot++)
        {
            // Each dot brightens and darkens in turn.
            using var brush = new SolidBrush(Color.FromArgb((int)(150 + 100 * Math.Sin(time * 5 - dot * 1.2)), 47, 127, 134));
            var radius = bubble.Height * .08f;
            graphics.FillEllipse(brush, bubble.Left + bubble.Width * (.36f + .14f * dot) - radius, bubble.Top + bubble.Height * .48f - radius, radius * 2, radius * 2);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Detaches the parent handlers so the parents no longer reference this control.
            UpdateTimer(false);
            timer.Dispose();
            foreach (var bitmap in new[] { still, frame, moved }) bitmap?.Dispose();
        }
        base.Dispose(disposing);
    }
}
