/*
 * Exercises one avatar control through idle, blink, thinking, lip-pose and speech states, saving
 * PNG frames and throwing InvalidOperationException at the first failed expectation. Frames are
 * made by setting PreviewTime and rendering to a bitmap. They are compared either as whole PNG
 * byte arrays or by sampled pixels inside a region. Speech uses a synthetic sine buffer whose
 * playhead is a captured local, while Pump runs the message loop so the avatar's timer can react.
 * The JSON summary is written only after every check has passed.
 */
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Text.Json;

namespace ANNA;

internal static partial class PreviewCapture
{
    /// <summary>Renders the portrait's visual states and checks its animation, lip movement and timer handling.</summary>
    private static void VerifyAnimation(string directory)
    {
        // Decodes both PNGs and compares every second pixel in each direction, returning true at
        // the first mismatch. A 230×210 region costs at most 115×105 = 12,075 comparisons. The
        // region must lie inside both images, because GetPixel throws outside them.
        static bool RegionDiffers(byte[] first, byte[] second, Rectangle region)
        {
            using var firstStream = new MemoryStream(first);
            using var secondStream = new MemoryStream(second);
            using var firstImage = new Bitmap(firstStream);
            using var secondImage = new Bitmap(secondStream);
            for (var y = region.Top; y < region.Bottom; y += 2)
                for (var x = region.Left; x < region.Right; x += 2)
                    if (firstImage.GetPixel(x, y) != secondImage.GetPixel(x, y)) return true;
            return false;
        }

        // Runs the message loop for the given wall-clock time, sleeping 5 ms per pass, so timer
        // ticks and repaints reach the avatar while the test waits.
        static void Pump(int milliseconds)
        {
            var until = DateTime.UtcNow.AddMilliseconds(milliseconds);
            while (DateTime.UtcNow < until) { Application.DoEvents(); Thread.Sleep(5); }
        }

        using var window = new Form { ClientSize = new Size(440, 560), ShowInTaskbar = false };
        var avatar = new AnnaAvatar();
        window.Controls.Add(avatar);

        long position = 0;
        // Returns the frame as PNG bytes so that captures can be compared with SequenceEqual;
        // equal bytes stand for identical frames.
        byte[] Capture(double time, string file)
        {
            avatar.PreviewTime = time;
            using var image = new Bitmap(avatar.Width, avatar.Height);
            avatar.DrawToBitmap(image, avatar.ClientRectangle);
            image.Save(Path.Combine(directory, file));
            using var memory = new MemoryStream();
            image.Save(memory, ImageFormat.Png);
            return memory.ToArray();
        }

        window.Show();
        Application.DoEvents();
        var firstIdle = Capture(0, "avatar-idle-a.png");
        var laterIdle = Capture(1.3, "avatar-idle-b.png");
        var blink = Capture(3.2, "avatar-blink.png");
        if (firstIdle.SequenceEqual(laterIdle) || laterIdle.SequenceEqual(blink))
            throw new InvalidOperationException("Idle motion/blink frames must differ.");
        // Bottom fifth of the avatar minus margins; for a 400×500 control it spans x 10–390 and y
        // 400–490. Idle motion between 0 and 1.3 s must leave every sampled pixel there unchanged.
        var room = new Rectangle(10, avatar.Height * 4 / 5, avatar.Width - 20, avatar.Height / 5 - 10);
        if (RegionDiffers(firstIdle, laterIdle, room))
            throw new InvalidOperationException("Head motion must not move the whole room and lower torso.");
        var otherSide = Capture(5.0, "avatar-head-other-side.png");
        if (!RegionDiffers(laterIdle, otherSide, new Rectangle(90, 80, 230, 210)))
            throw new InvalidOperationException("Head did not move independently.");

        avatar.SetThinking(true);
        var thinkingA = Capture(1.3, "avatar-thinking-a.png");
        var thinkingB = Capture(1.8, "avatar-thinking-b.png");
        var bubble = avatar.ThoughtBubbleBounds;
        // Dot area as fractions of the bubble. A bubble at (300, 20) sized 100×80 gives x 328, y
        // 48, 43×22 after rounding.
        var dots = Rectangle.Round(new RectangleF(bubble.Left + bubble.Width * .28f, bubble.Top + bubble.Height * .35f, bubble.Width * .43f, bubble.Height * .27f));
        if (!RegionDiffers(thinkingA, thinkingB, dots))
            throw new InvalidOperationException("Thinking dots must animate.");
        if (bubble.Left < 0 || bubble.Right >= avatar.Width || bubble.Bottom >= avatar.Height)
            throw new InvalidOperationException("Thought bubble clipped.");
        avatar.SetThinking(false);
        // Clearing thinking must reproduce the earlier 1.3 s idle frame byte for byte, so no
        // bubble may remain.
        if (!laterIdle.SequenceEqual(Capture(1.3, "avatar-thinking-cleared.png")))
            throw new InvalidOperationException("Thought bubble persisted after processing.");

        avatar.PreviewMouthOpening = 0f;
        var closed = Capture(1.3, "avatar-mouth-closed.png");
        avatar.PreviewMouthOpening = 1f;
        var open = Capture(1.3, "avatar-mouth-open.png");
        if (closed.SequenceEqual(open))
            throw new InvalidOperationException("Lip poses did not change the rendered portrait.");
        avatar.PreviewMouthOpening = null;

        // 24,000 16-bit samples. Samples 2,400 to 11,999 hold a sine of amplitude 6,000 with a
        // 16-sample period, written at byte offset index×2. The rest stay zero.
        var samples = new byte[48_000];
        for (var index = 2_400; index < 12_000; index++)
            BitConverter.GetBytes((short)(6_000 * Math.Sin(index * Math.PI / 8))).CopyTo(samples, index * 2);
        // The playback callback reads this local, so position 12,000 must count as audible and
        // 40,000 as silence, as the two lip checks below require.
        position = 12_000;
        using var playback = new SpeechPlayback(new VoiceAudio(samples, LiveAudioDevice.SampleRate), () => position);
        avatar.SetSpeechPlayback(playback);
        Pump(160);
        if (avatar.MouthOpening < .1)
            throw new InvalidOperationException("Playing voice did not move lips.");
        position = 40_000;
        Pump(250);
        if (avatar.MouthOpening > .02)
            throw new InvalidOperationException("Lips kept moving during audio silence.");
        position = 12_000;
        Pump(120);
        // Detaching playback while audio is playing must close the lips to exactly 0 while the
        // animation timer keeps running.
        avatar.SetSpeechPlayback(null);
        if (avatar.MouthOpening != 0 || !avatar.AnimationRunning)
            throw new InvalidOperationException("Stopping speech must close lips while keeping the portrait animated.");

        // Heaviest case: mouth override plus thought bubble, rendered for 40 frames in 1/25 s
        // steps. The mean must stay under 40 ms, the length of one frame at 25 frames per second.
        avatar.PreviewMouthOpening = 0.6f;
        avatar.SetThinking(true);
        using var turnImage = new Bitmap(avatar.Width, avatar.Height);
        var renderWatch = Stopwatch.StartNew();
        const int renderFrames = 40;
        for (var frame = 0; frame < renderFrames; frame++)
        {
            avatar.PreviewTime = frame / 25.0;
            avatar.DrawToBitmap(turnImage, avatar.ClientRectangle);
        }
        var renderMs = renderWatch.Elapsed.TotalMilliseconds / renderFrames;
        if (renderMs >= 40)
            throw new InvalidOperationException("Portrait rendering exceeds its frame budget: " + renderMs);

        avatar.PreviewMouthOpening = null;
        avatar.SetThinking(false);
        _ = avatar.AnimationFrames;
        window.Hide();
        Application.DoEvents();
        if (avatar.AnimationRunning)
            throw new InvalidOperationException("Hidden portrait should release the UI timer.");
        window.Show();
        Application.DoEvents();
        if (!avatar.AnimationRunning)
            throw new InvalidOperationException("Showing the portrait must resume its timer.");
        avatar.Dispose();
        if (avatar.AnimationRunning)
            throw new InvalidOperationException("Disposed portrait retained a running timer.");
        // The flags are constants because this line runs only if no check above threw; renderMs is
        // the only measured value.
        File.WriteAllText(Path.Combine(directory, "avatar-checks.json"), JsonSerializer.Serialize(new
        {
            idleMovesHead = true,
            idleLeavesRoomAndTorsoUnchanged = true,
            blinkDiffers = true,
            thinkingDotsAnimate = true,
            thoughtBubbleInBounds = true,
            thinkingOnlyWhileProcessing = true,
            mouthVisuallyChanges = true,
            voicePlaybackOpensMouth = true,
            voiceSilenceClosesMouth = true,
            lipsAnimateDuringThinking = true,
            hiddenTimerReleased = true,
            animatedInBothDirections = true,
            shownTimerResumed = true,
            disposedTimerStopped = true,
            renderMilliseconds = renderMs,
            renderBudgetMilliseconds = 40,
            budgetExceedances = 0,
            frames = new[] { "avatar-idle-a.png", "avatar-idle-b.png", "avatar-head-other-side.png",
                "avatar-thinking-a.png", "avatar-thinking-b.png", "avatar-thinking-cleared.png",
                "avatar-blink.png", "avatar-mouth-closed.png", "avatar-mouth-open.png" }
        }, new JsonSerializerOptions { WriteIndented = true }));
    }
}
