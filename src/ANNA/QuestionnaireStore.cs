/*
 * Keeps two questionnaire definitions, one for complaints and one for new patients, as indented
 * JSON files in one directory, and migrates older files. Load reads a file, or builds the default
 * without writing it when none exists. It then runs Upgrade (new-patient file only),
 * UpgradeMentalHealth and PositionMentalHealth, and saves once if any of them reported a change.
 * Each migration records a marker in AppliedMigrations so later loads skip it. Save writes through
 * a temporary file and keeps the previous version as .bak.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace ANNA;

/// <summary>
/// When directory is null, DirectoryPath falls back to a folder under the user's local application
/// data.
/// </summary>
public sealed class QuestionnaireStore(string? directory = null)
{
    public static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    public string DirectoryPath { get; } = directory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Sytezo", "ANNA", "Frageboegen");
    public string FilePath(bool complaints) => Path.Combine(DirectoryPath, complaints ? "Beschwerden.json" : "Neupatienten.json");
    public FormQuestionnaireDefinition Load(bool complaints)
    {
        var path = FilePath(complaints);
        // A missing file is not saved here, so the file first appears on the first Save.
        if (!File.Exists(path))
            return Default(complaints);
        var value = FormQuestionnaireDefinition.Parse(File.ReadAllText(path));
        // The family and surgery migration only applies to the new-patient questionnaire; for
        // complaints the short-circuit skips it.
        var upgraded = !complaints && Upgrade(value);
        var mentalHealth = UpgradeMentalHealth(value);
        var positioned = PositionMentalHealth(value);
        // Each migration runs into its own variable first, so all three run even when an earlier
        // one changed something, and one Save persists the combined result.
        if (upgraded || mentalHealth || positioned) Save(complaints, value);
        return value;
    }
    public void Save(bool complaints, FormQuestionnaireDefinition definition)
    {
        // Validation, serialization and a reparse of the JSON all run before any file is touched,
        // so if one of them throws the stored file stays as it was.
        definition.Validate();
        var json = JsonSerializer.Serialize(definition, JsonOptions);
        FormQuestionnaireDefinition.Parse(json);
        Directory.CreateDirectory(DirectoryPath);
        var path = FilePath(complaints);
        // The temporary name sits in the same folder and carries a GUID, so concurrent saves do
        // not clash.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temp, json);
            // Only the latest previous version is kept, because the copy overwrites an older .bak.
            if (File.Exists(path))
                File.Copy(path, path + ".bak", true);
            File.Move(temp, path, true);
        }
        finally
        {
            // The temp file is still present here only when writing, copying or moving failed.
            if (File.Exists(temp))
                File.Delete(temp);
        }
    }
    /// <summary>
    /// Deep copy by a JSON round trip with the options Save uses, so the copy is parsed like a
    /// stored file.
    /// </summary>
    public static FormQuestionnaireDefinition Clone(FormQuestionnaireDefinition value) => FormQuestionnaireDefinition.Parse(JsonSerializer.Serialize(value, JsonOptions));
    public static FormQuestionnaireDefinition Default(bool complaints)
    {
        var definition = FormQuestionnaireDefinition.Load();
        // Node 14 and the fields attached to it are dropped from the built-in definition.
        definition.Nodes.RemoveAll(n => n.Id == 14);
        definition.Fields.RemoveAll(f => f.NodeId == 14);
        if (complaints)
        {
            definition.StartNodeId = 490;
            // Only nodes keyed symptome remain; fields without a remaining node are removed next.
            definition.Nodes.RemoveAll(n => n.Key != "symptome");
            definition.Fields.RemoveAll(f => f.NodeId is null || definition.Nodes.All(n => n.Id != f.NodeId));
            definition.IntroFieldIds = definition.IgnoredFieldIds = [];
        }
        else
        {
            // Nodes 3 and 6 become numeric questions with range and start value from
            // FormMeasurements; 3 is in cm, 6 in kg.
            foreach (var n in definition.Nodes.Where(n => n.Id is 3 or 6))
            {
                n.Kind = "zahl";
                n.Minimum = FormMeasurements.Minimum(n.Id);
                n.Maximum = FormMeasurements.Maximum(n.Id);
                n.DefaultValue = FormMeasurements.Initial(n.Id);
                n.Unit = n.Id == 3 ? "cm" : "kg";
            }
            // Links that ended the questionnaire now lead to the practice block at 2000; the block
            // is added afterwards, so its own links to 1500 are untouched.
            foreach (var n in definition.Nodes)
            {
                if (definition.IsTerminal(n.NextTrue)) n.NextTrue = 2000;
                if (definition.IsTerminal(n.NextFalse)) n.NextFalse = 2000;
            }
            // A single next serves both answers unless no is given; the start value equals min,
            // and ids below 2020 get category Vorsorge.
            void AddPracticeQuestion(long id, string text, string kind, long next, long? no = null, decimal min = 0, decimal max = 1000, string unit = "") => definition.Nodes.Add(new() { Id = id, Text = text, Kind = kind, Category = id < 2020 ? "Vorsorge" : "Lebensgewohnheiten", Key = "praxis", NextTrue = next, NextFalse = no ?? next, Minimum = min, Maximum = max, DefaultValue = min, Unit = unit });
            AddPracticeQuestion(2000, "Ich wünsche einen Check-up.", "jn", 2010);
            AddPracticeQuestion(2010, "Ich bitte um Überprüfung meines Impfschutzes.\nBitte bringen Sie uns Ihren Impfpass mit.", "jn", 2020);
            AddPracticeQuestion(2020, "Ich bewege mich beruflich regelmäßig aktiv.", "jn", 2030);
            AddPracticeQuestion(2030, "Ich bewege mich in meiner Freizeit regelmäßig aktiv.", "jn", 2040);
            AddPracticeQuestion(2040, "Wie oft in der Woche bewegen Sie sich aktiv?", "zahl", 2050, null, 0, 7, "Tage/Woche");
            AddPracticeQuestion(2050, "Wie viele Minuten bewegen Sie sich an diesen Tagen?", "zahl", 2060, null, 0, 1440, "Minuten/Tag");
            // Yes leads to the cigarette count at 2070, no skips to alcohol at 2080; 2080 with no
            // likewise skips 2090.
            AddPracticeQuestion(2060, "Ich rauche.", "jn", 2070, 2080);
            AddPracticeQuestion(2070, "Wie viele Zigaretten rauchen Sie pro Tag?", "zahl", 2080, null, 0, 200, "Zigaretten/Tag");
            AddPracticeQuestion(2080, "Trinken Sie regelmäßig Alkohol?", "jn", 2090, 1500);
            AddPracticeQuestion(2090, "Wie viel Alkohol trinken Sie?\nBitte Getränk, Menge und Häufigkeit angeben.", "text", 1500);
        }
        // The migrations also run on the default, so a fresh definition gets the blocks and
        // markers Load would add to an older file.
        if (!complaints) Upgrade(definition);
        UpgradeMentalHealth(definition);
        PositionMentalHealth(definition);
        definition.Validate();
        return definition;
    }
    internal static bool UpgradeMentalHealth(FormQuestionnaireDefinition result)
    {
        if (result.AppliedMigrations.Contains("2026-10-25-mental-health")) return false;
        // New ids lie above every node and terminal id and never below 4000: a highest id of 3007
        // gives 4000, one of 4100 gives 4101.
        var next = Math.Max(4000, result.Nodes.Select(n => n.Id).Concat(result.TerminalNodeIds).Max() + 1);
        // Field ids continue after the highest one, or start at 1 when there are no fields.
        var nextFieldId = result.Fields.Select(f => f.Id).DefaultIfEmpty().Max() + 1;
        FormQuestion MentalHealthQuestion(long id, string text, string kind, long? yes, long? no) => new() { Id = id, Text = text, Kind = kind, Category = "Psychische Gesundheit", Key = "symptome", NextTrue = yes, NextFalse = no };
        // Every link to a terminal node now points at the new screening question, so the block
        // runs just before the end.
        foreach (var n in result.Nodes)
        { if (result.IsTerminal(n.NextTrue)) n.NextTrue = next; if (result.IsTerminal(n.NextFalse)) n.NextFalse = next; }
        // The chain: screening question yes to the checklist at next+1, no to null; then two text
        // questions in order, the last with null on both sides.
        result.Nodes.Add(MentalHealthQuestion(next, "Hatten Sie in den vergangenen zwei Wochen Beschwerden, die Ihr seelisches Wohlbefinden betreffen?", "jn", next + 1, null));
        result.Nodes.Add(MentalHealthQuestion(next + 1, "Welche Beschwerden haben Sie bemerkt?\nBitte wählen Sie die zutreffenden Angaben aus.", "node", next + 2, next + 2));
        result.Nodes.Add(MentalHealthQuestion(next + 2, "Seit wann bestehen diese Beschwerden und wie häufig treten sie auf?", "text", next + 3, next + 3));
        result.Nodes.Add(MentalHealthQuestion(next + 3, "Wie beeinträchtigen diese Beschwerden Ihren Alltag?", "text", null, null));
        foreach (var label in new[] { "Niedergeschlagenheit oder Traurigkeit", "Wenig Interesse oder Freude an Aktivitäten", "Antriebslosigkeit oder Erschöpfung", "Ängste oder schwer kontrollierbare Sorgen", "Plötzliche starke Angst oder Panikgefühle", "Innere Unruhe oder Anspannung", "Reizbarkeit", "Ein- oder Durchschlafprobleme", "Konzentrationsprobleme", "Veränderter Appetit", "Rückzug von sozialen Kontakten", "Gefühl der Überforderung" })
            result.Fields.Add(new() { Id = nextFieldId++, NodeId = next + 1, Kind = "check", Label = label });
        result.AppliedMigrations.Add("2026-10-25-mental-health");
        result.Validate();
        return true;
    }
    internal static bool PositionMentalHealth(FormQuestionnaireDefinition result)
    {
        if (result.AppliedMigrations.Contains("2026-10-25-mental-health-after-neurology")) return false;
        var block = result.Nodes.Where(n => n.Category == "Psychische Gesundheit").ToArray();
        var neuro = result.Nodes.Where(n => n.Category == "Nervensystem").ToArray();
        var mentalIds = block.Select(n => n.Id).ToHashSet();
        var neuroIds = neuro.Select(n => n.Id).ToHashSet();
        var entry = block.FirstOrDefault(n => n.Kind == "jn");
        // Nodes of the block whose links both leave it; in the chain built above that is only the
        // last text question.
        var internals = block.Where(n => !mentalIds.Contains(n.NextTrue ?? -1) && !mentalIds.Contains(n.NextFalse ?? -1)).ToArray();
        // Distinct targets outside neurology, null included, that neurology nodes lead to.
        var exits = neuro.SelectMany(n => new[] { n.NextTrue, n.NextFalse }).Where(id => !neuroIds.Contains(id ?? -1)).Distinct().ToArray();
        // Any other shape returns false without a marker, so the check repeats on every load.
        if (entry is null || block.Length != 4 || neuro.Length == 0 || internals.Length != 1 || exits.Length != 1 ||
            result.StartNodeId == entry.Id) return false;
        var last = internals[0];
        // The block must leave at one place: the last node's links and the entry's no link share
        // one target.
        if (last.NextTrue != last.NextFalse || last.NextFalse != entry.NextFalse) return false;
        var neuroExit = entry.NextFalse;
        // If neurology already leads into the block, the block keeps its own exit.
        var exit = exits[0] == entry.Id ? neuroExit : exits[0];
        // Example: neurology ends at X, the block at E; former predecessors of the block now go to
        // E, neurology to the block, and the block to X.
        foreach (var node in result.Nodes.Where(n => !mentalIds.Contains(n.Id)))
        {
            if (node.NextTrue == entry.Id) node.NextTrue = neuroExit;
            if (node.NextFalse == entry.Id) node.NextFalse = neuroExit;
        }
        foreach (var node in neuro)
        {
            if (!neuroIds.Contains(node.NextTrue ?? -1)) node.NextTrue = entry.Id;
            if (!neuroIds.Contains(node.NextFalse ?? -1)) node.NextFalse = entry.Id;
        }
        entry.NextFalse = exit;
        last.NextTrue = last.NextFalse = exit;
        result.Nodes.RemoveAll(n => mentalIds.Contains(n.Id));
        // In the list the block is moved, in its own order, to just after the last neurology node.
        result.Nodes.InsertRange(result.Nodes.FindLastIndex(n => neuroIds.Contains(n.Id)) + 1, block);
        result.AppliedMigrations.Add("2026-10-25-mental-health-after-neurology");
        result.Validate();
        return true;
    }

    /// <summary>Idempotent upgrade for existing installations.</summary>
    internal static bool Upgrade(FormQuestionnaireDefinition result)
    {
        if (result.AppliedMigrations.Contains("2026-10-24-family-operations")) return false;
        // New ids start at 3000 or above every node and terminal id; an empty definition also
        // gives 3000.
        var next = Math.Max(3000, result.Nodes.Select(n => n.Id).Concat(result.TerminalNodeIds).DefaultIfEmpty().Max() + 1);
        var nextFieldId = result.Fields.Select(f => f.Id).DefaultIfEmpty().Max() + 1;
        // Disease choices come from node 300, or from the built-in definition when the current one
        // has none there.
        var diseaseFields = result.FieldsFor(300); if (diseaseFields.Length == 0) diseaseFields = FormQuestionnaireDefinition.Load().FieldsFor(300);
        var inserted = new List<FormQuestion>();
        foreach (var relative in new[] { ("Ihres Vaters", "Vater"), ("Ihrer Mutter", "Mutter"), ("Ihrer Geschwister", "Geschwister") })
        {
            // With next at 3000: father 3000 and 3001, mother 3002 and 3003, siblings 3004 and
            // 3005; a no and the checklist lead to the next relative or to surgery at 3006.
            var yes = next++; var entry = next++;
            inserted.Add(new() { Id = yes, Text = $"Sind Ihnen Erkrankungen {relative.Item1} bekannt?", Kind = "jn", Category = $"Familienanamnese · {relative.Item2}", Key = "familie", NextTrue = entry, NextFalse = next });
            inserted.Add(new() { Id = entry, Text = "Welche Erkrankungen sind Ihnen bekannt?", Kind = "node", Category = $"Familienanamnese · {relative.Item2}", Key = "familie", NextTrue = next, NextFalse = next });
            foreach (var item in diseaseFields) result.Fields.Add(new() { Id = nextFieldId++, NodeId = entry, Label = item.Label, Kind = item.Kind, Either = item.Either, Or = item.Or });
        }
        var surgeryYes = next++; var surgeryEntry = next++;
        inserted.Add(new FormQuestion { Id = surgeryYes, Text = "Wurden bei Ihnen bereits Operationen durchgeführt?", Kind = "jn", Key = "operationen", Category = "Vorangegangene Operationen", NextTrue = surgeryEntry });
        inserted.Add(new FormQuestion { Id = surgeryEntry, Text = "In welchen Bereichen wurden Sie operiert?", Kind = "node", Key = "operationen", Category = "Vorangegangene Operationen" });
        foreach (var label in new[] { "Bauch / Verdauungsorgane", "Herz / Gefäße", "Knochen / Gelenke / Wirbelsäule", "Hals / Nase / Ohren", "Augen", "Haut / Weichteile", "Nieren / Harnwege", "Geschlechtsorgane / gynäkologische Operationen" })
            result.Fields.Add(new() { Id = nextFieldId++, NodeId = surgeryEntry, Kind = "check", Label = label });
        result.Fields.Add(new() { Id = nextFieldId++, NodeId = surgeryEntry, Kind = "eingabe", Label = "Sonstiges / nähere Angaben (z. B. Eingriff und Jahr)" });
        // The block goes in front of node 490 when it exists, otherwise in front of the start
        // node.
        var exit = result.Nodes.Any(n => n.Id == 490) ? 490 : result.StartNodeId;
        // Links are redirected before the new nodes are added, so the block's own links to the
        // exit are kept.
        foreach (var n in result.Nodes)
        {
            if (n.NextTrue == exit) n.NextTrue = inserted[0].Id;
            if (n.NextFalse == exit) n.NextFalse = inserted[0].Id;
        }
        if (result.StartNodeId == exit) result.StartNodeId = inserted[0].Id;
        // inserted[^2] is the surgery question, inserted[^1] its checklist; both end at the exit.
        inserted[^2].NextFalse = exit;
        inserted[^1].NextTrue = inserted[^1].NextFalse = exit;
        result.Nodes.AddRange(inserted);
        // Flags are set only on nodes with the expected id, kind and key.
        var medicationQuestion = result.Nodes.FirstOrDefault(n => n.Id == 10 && n.Kind == "jn" && n.Key == "medikamente");
        if (medicationQuestion is not null) medicationQuestion.OffersMedicationPlan = true;
        foreach (var node in result.Nodes.Where(n => n.Id is 2020 or 2030 && n.Key == "praxis")) node.ActivityQuestion = true;
        foreach (var node in result.Nodes.Where(n => n.Id is 2040 or 2050 && n.Key == "praxis")) node.SkipIfNoActivity = true;
        result.AppliedMigrations.Add("2026-10-24-family-operations");
        result.Validate();
        return true;
    }
}
