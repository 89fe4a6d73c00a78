/*
 * Checks the logo's transparency and the medication-plan alternative on a 1220×820 preview form.
 * The logo's top-left and bottom-right pixels must be fully transparent.
 */
using System.Linq;

namespace ANNA;

internal static partial class PreviewCapture
{
    private static void VerifyIntakeAdditions(string directory)
    {
        using (var logo = (Bitmap)AnnaBrand.Logo())
            if (logo.GetPixel(0, 0).A != 0 || logo.GetPixel(logo.Width - 1, logo.Height - 1).A != 0)
                throw new InvalidOperationException("ANNA logo must have alpha transparency.");
        using var form = new MainForm(designMode: true) { ClientSize = new Size(1220, 820) };
        form.Show();
        form.ShowPreview("form-medication-plan"); Application.DoEvents();
        var alternative = (RadioButton)form.Controls.Find("medicationPlanAvailable", true).Single();
        var medication = (RadioButton)form.Controls.Find("formYes", true).Single();
        // Yes is checked first and the plan option second; the plan must leave Yes unchecked.
        medication.Checked = true; alternative.Checked = true;
        if (medication.Checked || !alternative.Checked) throw new InvalidOperationException("Plan must be an exclusive alternative.");
        ((Button)form.Controls.Find("formNext", true).Single()).PerformClick();
        var questionnaire = (NewPatientQuestionnaire)form.Controls.Find("newPatientQuestionnaire", true).Single();
        // Next must lead to question 200 with the plan noted in the summary, and Back must restore
        // the plan choice.
        if (questionnaire.Session!.Current!.Id != 200 || !questionnaire.Session.Summary().Contains("Medikamentenplan vorhanden"))
            throw new InvalidOperationException("Plan option did not route or document correctly.");
        ((Button)form.Controls.Find("formBack", true).Single()).PerformClick();
        if (!((RadioButton)form.Controls.Find("medicationPlanAvailable", true).Single()).Checked)
            throw new InvalidOperationException("Medication plan lost after Back.");
        form.Close();
    }
}
