// SKELETON (issue 3, UI kit): placeholder declarations so that the project compiles; replace with the real types.
namespace ANNA;
public static class AnnaTheme
{
    public static readonly Color Canvas = Color.White, Ink = Color.Black, Muted = Color.Gray, Accent = Color.Teal, Soft = Color.LightGray, Warning = Color.Firebrick;
    public static Label Label(string text, float points, bool bold = false) => new() { Text = text, Font = new("Segoe UI", points, bold ? FontStyle.Bold : FontStyle.Regular) };
    public static Button Button(string text, Action action, bool primary = false) { var b = new Button { Text = text }; b.Click += (_, _) => action(); return b; }
    public static FlowLayoutPanel Actions() => new();
    public static void FitQuestion(Label label) { }
}
public static class AnnaBrand
{
    public static void ApplyIcon(Form form) { }
    public static Image Logo() => new Bitmap(8, 8);
}
public sealed class AnnaLogoView : Control { }
public static class AppVersion
{
    public static Version Number => typeof(AppVersion).Assembly.GetName().Version!;
    public static string Release => Number.ToString(2);
    public static int Build => Number.Build;
    public static string Display => "Version " + Release + " · Build " + Build;
}
public static class StartupWindowActivation
{
    public static void Prepare(Form form) { }
    public static void BringForward(Form form) { }
}
public static class TopInputDialog { public static void Place(Form form) { } }
public class FormRadioButton : RadioButton { }
public class FormCheckBox : CheckBox { }
public sealed class SingleLineActionButton : Button { public bool CaptionFits => true; }
public sealed class VoiceMark : Control { }
public sealed class SettingsTabs : TabControl { }
public sealed class MicrophoneIndicator : Control { public bool Listening { get; set; } }
public sealed class SummaryView : RichTextBox { }
public static class TabularSummary
{
    public static string Format(string summary) => summary;
    public static void Copy(string text) { }
}
public sealed class ConsentWarningDialog : Form { public ConsentWarningDialog(IEnumerable<string> missing) { } }
