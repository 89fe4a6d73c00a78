/*
 * Tests AnnaAvatar by drawing it at chosen preview times into bitmaps and comparing pixel regions,
 * and by timing its animation timer and lip movement while Windows messages are pumped. The
 * constructor builds a shown 440×560 form holding one avatar inside Ui.Run, and each test also
 * runs its body inside Ui.Run. Dispose disposes that form and clears ANNA_VOICE_ENDPOINT, which
 * only the main-window test sets. The helpers are shared: Frame draws the avatar at a fixed
 * PreviewTime, Differs tells whether any pixel in a rectangle changed, and Pump keeps messages
 * flowing for a wall-clock span so timers fire while a test waits.
 */
using System.Diagnostics;
using System.Reflection;
using Sytezo.StandIns;

namespace ANNA.Tests;

/// AnnaAvatar's behaviour as PreviewAnimation.VerifyAnimation checks it, and its lips on the main window during a
/// conversation with the voice-router stand-in; in shown forms under Xvfb.
public sealed class AvatarTests : IDisposable
{
    /// <summary>
    /// Reaches MainForm's non-public instance fields and RunInterviewAsync by reflection in the
    /// conversation test.
    /// </summary>
    const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
    Form window = null!;
    AnnaAvatar avatar = null!;

    public AvatarTests() => Ui.Run(() =>
    {
        window = new() { ClientSize = new Size(440, 560), ShowInTaskbar = false };
        avatar = new();
        window.Controls.Add(avatar);
        window.Show();
        Application.DoEvents();
    });

    public void Dispose()
    {
        Ui.Run(window.Dispose);
        Environment.SetEnvironmentVariable("ANNA_VOICE_ENDPOINT", null);
    }

    Bitmap Frame(double time)
    {
        // With PreviewTime set, equal times are expected to draw equal pictures; the thinking test
        // relies on this when it compares idle and cleared frames.
        avatar.PreviewTime = time;
        var image = new Bitmap(avatar.Width, avatar.Height);
        avatar.DrawToBitmap(image, avatar.ClientRectangle);
        return image;
    }

    /// <summary>
    /// Returns true at the first pixel whose colour differs; an empty rectangle gives false.
    /// </summary>
    static bool Differs(Bitmap first, Bitmap second, Rectangle region)
    {
        for (var y = region.Top; y < region.Bottom; y++)
            for (var x = region.Left; x < region.Right; x++)
                if (first.GetPixel(x, y) != second.GetPixel(x, y)) return true;
        return false;
    }

    static void Pump(int milliseconds)
    {
        var watch = Stopwatch.StartNew();
        // Sleeping between DoEvents calls lets timer messages arrive without busy-waiting; without
        // DoEvents no timer tick would be handled.
        while (watch.ElapsedMilliseconds < milliseconds) { Application.DoEvents(); Thread.Sleep(5); }
    }

    [Fact]
    public void HeadMovesAndBlinksWhileRoomAndTorsoStayStill() => Ui.Run(() =>
    {
        using var first = Frame(0);
        using var later = Frame(1.3);
        using var blink = Frame(3.2);
        using var otherSide = Frame(5.0);
        var all = avatar.ClientRectangle;
        Assert.True(Differs(first, later, all));
        Assert.True(Differs(later, blink, new Rectangle(90, 80, 230, 210)));
        Assert.True(Differs(later, otherSide, new Rectangle(90, 80, 230, 210)));
        Assert.False(Differs(first, later, new Rectangle(10, avatar.Height * 4 / 5, avatar.Width - 20, avatar.Height / 5 - 10)));
        var watch = Stopwatch.StartNew();
        for (var frame = 0; frame < 20; frame++) Frame(frame / 25.0).Dispose();
        // Integer division: the check passes while all 20 frames take under 800 ms together.
        Assert.True(watch.ElapsedMilliseconds / 20 < 40, "render budget");
    });

    [Fact]
    public void ThoughtBubbleWithMovingDotsOnlyWhileThinking() => Ui.Run(() =>
    {
        using var idle = Frame(1.3);
        avatar.SetThinking(true);
        using var thinkingA = Frame(1.3);
        using var thinkingB = Frame(1.8);
        var bubble = avatar.ThoughtBubbleBounds;
        Assert.True(bubble.Left >= 0 && bubble.Right < avatar.Width && bubble.Bottom < avatar.Height);
        Assert.True(Differs(idle, thinkingA, bubble));
        // The inner part of the bubble, from 28% to 71% of its width and 35% to 62% of its height,
        // must change between 1.3 s and 1.8 s.
        Assert.True(Differs(thinkingA, thinkingB, Rectangle.Round(new RectangleF(bubble.Left + bubble.Width * .28f,
            bubble.Top + bubble.Height * .35f, bubble.Width * .43f, bubble.Height * .27f))));
        avatar.SetThinking(false);
        using var cleared = Frame(1.3);
        // Turning thinking off must give back exactly the idle picture, pixel for pixel.
        Assert.False(Differs(idle, cleared, avatar.ClientRectangle));
    });

    [Fact]
    public void PlaybackOpensTheMouthAndSilenceClosesIt() => Ui.Run(() =>
    {
        avatar.PreviewMouthOpening = 0;
        using var closed = Frame(1.3);
        avatar.PreviewMouthOpening = 1;
        using var open = Frame(1.3);
        Assert.True(Differs(closed, open, new Rectangle(90, 80, 230, 210)));
        avatar.PreviewMouthOpening = null;
        // 48,000 bytes are one second at 24 kHz; samples 2,400 to 11,999 (bytes 4,800 to 23,999)
        // hold a sine of amplitude 6,000 and period 16 samples. At byte 12,000 Loudness reads 480
        // samples (30 whole periods), RMS 6000/√2 ≈ 4,243, so the level is √((4,243 − 180)/7,000)
        // ≈ 0.76.
        var samples = new byte[48_000];
        for (var index = 2_400; index < 12_000; index++)
            BitConverter.GetBytes((short)(6_000 * Math.Sin(index * Math.PI / 8))).CopyTo(samples, index * 2);
        long position = 12_000;
        using var playback = new SpeechPlayback(new VoiceAudio(samples, 24_000), () => position);
        avatar.SetSpeechPlayback(playback);
        Pump(160);
        Assert.True(avatar.MouthOpening >= .1);
        // Byte 40,000 lies in the silent tail, so the level is 0 and the mouth must nearly close
        // within 250 ms.
        position = 40_000;
        Pump(250);
        Assert.True(avatar.MouthOpening <= .02);
        position = 12_000;
        Pump(120);
        // The mouth is back in the tone, yet removing the playback must close it to exactly 0
        // without any further pumping.
        avatar.SetSpeechPlayback(null);
        Assert.Equal(0, avatar.MouthOpening);
    });

    [Fact]
    public void TimerRunsOnlyWhileShownAndStopsWhenDisposed() => Ui.Run(() =>
    {
        var frames = avatar.AnimationFrames;
        Pump(110);
        // AnimationFrames counts drawn frames, so growth over 110 ms shows the timer is actually
        // ticking.
        Assert.True(avatar.AnimationRunning && avatar.AnimationFrames > frames);
        window.Hide();
        Application.DoEvents();
        Assert.False(avatar.AnimationRunning);
        window.Show();
        Application.DoEvents();
        Assert.True(avatar.AnimationRunning);
        avatar.Dispose();
        Assert.False(avatar.AnimationRunning);
    });

    [Fact]
    public void MainWindowConversationMovesTheLipsUntilPaused() => Ui.Run(async () =>
    {
        using var router = new VoiceRouter(null);
        Environment.SetEnvironmentVariable("ANNA_VOICE_ENDPOINT", router.Start().ToString());
        using var form = new MainForm(designMode: true);
        form.Show();
        form.ShowPreview("welcome");
        // A missing field makes GetField return null, so the call fails with a
        // NullReferenceException rather than a clear message.
        T Field<T>(string name) => (T)typeof(MainForm).GetField(name, Private)!.GetValue(form)!;
        var settings = Field<AnnaSettings>("settings");
        settings.Email = "praxis@example.org";
        settings.License = "ANNA-TEST-0001";
        typeof(MainForm).GetField("session", Private)!.SetValue(form, new InterviewSession());
        var lips = (AnnaAvatar)form.Controls.Find("annaAvatar", true).Single();
        using var pause = new CancellationTokenSource();
        // The task is kept un-awaited so the loops below can pump messages while the interview
        // runs.
        var run = (Task)typeof(MainForm).GetMethod("RunInterviewAsync", Private)!.Invoke(form, [Field<int>("generation"), pause.Token])!;
        var watch = Stopwatch.StartNew();
        while (lips.MouthOpening < .1 && watch.Elapsed.TotalSeconds < 20) Pump(20);
        Assert.True(lips.MouthOpening >= .1);
        Assert.Equal("ANNA spricht · Mikrofon aus", Field<Label>("state").Text);
        pause.Cancel();
        while (!run.IsCompleted) Pump(20);
        // Awaiting after IsCompleted rethrows any exception from the interview and fails the test.
        await run;
        Assert.Equal("Befragung pausiert · Mikrofon aus", Field<Label>("state").Text);
        Assert.Equal(0, lips.MouthOpening);
    });
}
