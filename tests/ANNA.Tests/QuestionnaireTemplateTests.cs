/*
 * Tests the built-in questionnaire templates from QuestionnaireStore.Default(false) and
 * Default(true): their start nodes, fields and applied migrations, how FormQuestionnaireSession
 * moves to the next question from submitted answers, and how QuestionnaireOrdering orders and
 * moves nodes. The editor test checks that the editor falls back to the built-in template when the
 * saved file cannot be parsed. It alone touches the file system, in a fresh temp folder that it
 * deletes afterwards.
 */
namespace ANNA.Tests;

public class QuestionnaireTemplateTests
{
    [Fact]
    public void TemplateLoadsInBothModes()
    {
        var form = QuestionnaireStore.Default(false);
        Assert.Equal(3, form.StartNodeId);
        Assert.DoesNotContain(form.Nodes, n => n.Id == 14);
        // Node 300 has check fields 3 and 11; the route test later ticks exactly these two.
        Assert.All(new long[] { 3, 11 }, id => Assert.Contains(form.FieldsFor(300), f => f.Id == id && f.Kind == "check"));
        var complaints = QuestionnaireStore.Default(true);
        Assert.Equal(490, complaints.StartNodeId);
        Assert.All(complaints.Nodes, n => Assert.Equal("symptome", n.Key));
        // Der Block zur psychischen Gesundheit steht nur hinter einem Nervensystem-Block mit einem Ausgang.
        Assert.All(new[] { form, complaints }, d => Assert.Contains("2026-10-25-mental-health-after-neurology", d.AppliedMigrations));
    }

    [Fact]
    public void RouteFollowsAnswersAndMedicationPlan()
    {
        var definition = QuestionnaireStore.Default(false);
        // Answers the first two questions with 175 and 80, so each route below starts from the
        // same point.
        FormQuestionnaireSession Measured()
        {
            var s = new FormQuestionnaireSession(definition);
            s.Submit(new(FormAnswerState.Answered, null, "175"));
            s.Submit(new(FormAnswerState.Answered, null, "80"));
            return s;
        }
        var session = Measured();
        // An Unknown answer with a medication plan available must lead straight to question 200.
        session.Submit(new(FormAnswerState.Unknown, null, MedicationPlanAvailable: true));
        Assert.Equal(200, session.Current!.Id);
        session = Measured();
        session.Submit(new(FormAnswerState.Answered, true));
        session.Submit(new(FormAnswerState.Answered, null, "Ramipril 5 mg"));
        session.Submit(new(FormAnswerState.Answered, false));
        Assert.Equal(290, session.Current!.Id);
        session.Submit(new(FormAnswerState.Answered, true));
        Assert.Equal(300, session.Current!.Id);
        // With checks 3 and 11 ticked and empty text, question 300 leads on to a question keyed
        // "familie".
        session.Submit(new(FormAnswerState.Answered, null, "", [3, 11]));
        Assert.Equal("familie", session.Current!.Key);
        var spaced = new FormQuestionnaireSession(definition);
        // Spaces around the first numeric answer are accepted, and the session moves on to node 6.
        spaced.Submit(new(FormAnswerState.Answered, null, " 175 "));
        Assert.Equal(6, spaced.Current!.Id);
    }

    [Fact]
    public void MovingAQuestionPassesOverAnUnreachableBranch()
    {
        var definition = QuestionnaireStore.Default(false);
        // An unreachable yes/no question whose branch leads to a missing question.
        definition.Nodes.Add(new FormQuestion { Id = 9001, Kind = "jn", Text = "Nicht erreichbar?", NextTrue = 9002 });
        // The expected result puts node 3 second to last and the unreachable 9001 after it, so the
        // dangling NextTrue 9002 does not stop the move.
        var moved = QuestionnaireOrdering.MoveBefore(definition, 3, null);
        Assert.Equal([3L, 9001L], moved.Nodes.Skip(moved.Nodes.Count - 2).Select(n => n.Id));
    }

    [Fact]
    public void EditorShowsTheChosenTemplateWhenTheSavedOneCannotBeRead() => Ui.Run(() =>
    {
        var store = new QuestionnaireStore(Path.Combine(Path.GetTempPath(), "anna-templates-" + Guid.NewGuid().ToString("N")));
        Directory.CreateDirectory(store.DirectoryPath);
        // Unparseable content in the saved file of Default(false).
        File.WriteAllText(store.FilePath(false), "{ kaputt");
        try
        {
            using var editor = new QuestionnaireEditor(store);
            editor.Show();
            var list = (DataGridView)editor.Controls.Find("questionList", true).Single();
            var template = (ComboBox)editor.Controls.Find("questionnaireTemplate", true).Single();
            Assert.Equal(QuestionnaireStore.Default(false).Nodes.Count, list.Rows.Count);
            // Switching the template away and back must show the built-in nodes again, not the
            // broken file.
            template.SelectedIndex = 1;
            template.SelectedIndex = 0;
            Assert.Equal(QuestionnaireStore.Default(false).Nodes.Count, list.Rows.Count);
        }
        finally { Directory.Delete(store.DirectoryPath, true); }
    });

    [Fact]
    public void OrderingHasNoLoop()
    {
        foreach (var definition in new[] { FormQuestionnaireDefinition.Load(), QuestionnaireStore.Default(false), QuestionnaireStore.Default(true) })
        {
            var ordered = QuestionnaireOrdering.Ordered(definition);
            // The ordering has as many nodes as the definition and starts at its start node.
            Assert.Equal(definition.Nodes.Count, ordered.Count);
            Assert.Equal(definition.StartNodeId, ordered[0].Id);
        }
    }
}
