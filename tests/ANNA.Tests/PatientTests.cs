/*
 * Fills the patient dialog with an impossible birth date (31 February) and checks that Accept
 * leaves DialogResult other than OK and shows the date message; with a real date it must close
 * with OK and give a FormPatient whose sex at index 1 reads "männlich".
 */
namespace ANNA.Tests;

public class PatientTests
{
    [Fact]
    public void PatientDialogTakesOnlyACompleteValidPatient() => Ui.Run(() =>
    {
        using var dialog = new PatientDialog();
        dialog.Show();
        Control Find(string name) => dialog.Controls.Find(name, true).Single();
        Find("patientLastName").Text = "Muster";
        Find("patientFirstName").Text = "Max";
        Find("patientBirthDate").Text = "31.02.1980";
        ((ComboBox)Find("patientSex")).SelectedIndex = 1;
        ((Button)Find("acceptPatient")).PerformClick();
        Assert.NotEqual(DialogResult.OK, dialog.DialogResult);
        Assert.Contains("gültiges Geburtsdatum", Find("patientValidation").Text);
        Find("patientBirthDate").Text = "12.03.1980";
        ((Button)Find("acceptPatient")).PerformClick();
        Assert.Equal(DialogResult.OK, dialog.DialogResult);
        Assert.Equal(new FormPatient("Max", "Muster", "12.03.1980", "männlich"), dialog.Patient);
    });
}
