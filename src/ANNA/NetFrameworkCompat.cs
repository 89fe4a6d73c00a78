using System.Runtime.InteropServices;

namespace ANNA;

/// What .NET 6+ generates or ships for Windows Forms and net48 lacks.
static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

static class TextBoxPlaceholder
{
    const int CueBanner = 0x1501;
    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<TextBox, string> texts = new();

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern IntPtr SendMessage(IntPtr window, int message, IntPtr showOnFocus, string text);

    extension(TextBox box)
    {
        /// The grey hint of an empty text box (the Windows cue banner; Mono's text box has none).
        public string PlaceholderText
        {
            get => texts.TryGetValue(box, out var text) ? text : "";
            set
            {
                texts.Remove(box); texts.Add(box, value);
                if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;
                if (box.IsHandleCreated) SendMessage(box.Handle, CueBanner, IntPtr.Zero, value);
                else box.HandleCreated += (_, _) => SendMessage(box.Handle, CueBanner, IntPtr.Zero, box.PlaceholderText);
            }
        }
    }
}
