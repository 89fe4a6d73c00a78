namespace ANNA.Tests;

public class QuestionnaireTemplateTests
{
    [Fact]
    public void TemplateLoadsInBothModes()
    {
        var form = QuestionnaireStore.Default(false);
        Assert.Equal(3, form.StartNodeId);
        Assert.DoesNotContain(form.Nodes, n => n.Id == 14);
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
        FormQuestionnaireSession Measured()
        {
            var s = new FormQuestionnaireSession(definition);
            s.Submit(new(FormAnswerState.Answered, null, "175"));
            s.Submit(new(FormAnswerState.Answered, null, "80"));
            return s;
        }
        var session = Measured();
        session.Submit(new(FormAnswerState.Unknown, null, MedicationPlanAvailable: true));
        Assert.Equal(200, session.Current!.Id);
        session = Measured();
        session.Submit(new(FormAnswerState.Answered, true));
        session.Submit(new(FormAnswerState.Answered, null, "Ramipril 5 mg"));
        session.Submit(new(FormAnswerState.Answered, false));
        Assert.Equal(290, session.Current!.Id);
        session.Submit(new(FormAnswerState.Answered, true));
        Assert.Equal(300, session.Current!.Id);
        session.Submit(new(FormAnswerState.Answered, null, "", [3, 11]));
        Assert.Equal("familie", session.Current!.Key);
    }

    [Fact]
    public void OrderingHasNoLoop()
    {
        foreach (var definition in new[] { FormQuestionnaireDefinition.Load(), QuestionnaireStore.Default(false), QuestionnaireStore.Default(true) })
        {
            var ordered = QuestionnaireOrdering.Ordered(definition);
            Assert.Equal(definition.Nodes.Count, ordered.Count);
            Assert.Equal(definition.StartNodeId, ordered[0].Id);
        }
    }
}
