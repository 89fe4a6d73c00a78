/*
 * Loads the new-patient questionnaire from an embedded JSON template and checks it before use,
 * alongside records for patient data and answers. Load reads the resource and passes the text to
 * Parse, which deserializes it and then calls Validate. Validate builds the id lookup that Node
 * depends on, so Node throws for every id until Validate has run. It walks the question flow
 * depth-first from the start node, rejecting missing successors, loops and malformed reachable
 * nodes. It also collects import notes for unreachable questions, fields without a question, and
 * terminal ids. Plain turns the HTML question text into the plain lines shown by FormQuestion.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Text.Json.Serialization;
using System.Net;

namespace ANNA;

public sealed record FormPatient(string FirstName = "", string LastName = "", string BirthDate = "", string Sex = "") {
   public static IReadOnlyList<string> SexOptions { get; } = Array.AsReadOnly(["männlich", "weiblich", "divers", "unbestimmt"]);
   /// <summary>
   /// Each part and the joined result are trimmed, so an empty first name gives just the last name
   /// with no leading space.
   /// </summary>
   public string Name => (FirstName.Trim() + " " + LastName.Trim()).Trim();

   public void Validate() {
      if (string.IsNullOrWhiteSpace(FirstName)) throw new ArgumentException("Bitte den Vornamen eingeben.");
      if (string.IsNullOrWhiteSpace(LastName)) throw new ArgumentException("Bitte den Nachnamen eingeben.");
      if (string.IsNullOrWhiteSpace(BirthDate)) throw new ArgumentException("Bitte das Geburtsdatum eingeben.");
      // Accepts "3.7.1985" as well as "03.07.1985" and rejects any date after today; comparing
      // Date ignores the time of day.
      if (!DateTime.TryParseExact(BirthDate.Trim(), ["d.M.yyyy", "dd.MM.yyyy"], System.Globalization.CultureInfo.GetCultureInfo("de-DE"), System.Globalization.DateTimeStyles.None, out var birthDate)
          || birthDate.Date > DateTime.Today)
         throw new ArgumentException("Bitte ein gültiges Geburtsdatum als TT.MM.JJJJ eingeben.");
      // The comparison is exact and case-sensitive, so an empty, untrimmed or differently cased
      // value fails.
      if (!SexOptions.Contains(Sex)) throw new ArgumentException("Bitte das Geschlecht auswählen.");
   }
}

public sealed record FormAnswer(FormAnswerState State = FormAnswerState.Answered, bool? Yes = null, string Text = "",
    long[]? Selected = null, Dictionary<long, string>? Values = null, string OtherComplaints = "", bool MedicationPlanAvailable = false) {
   /// <summary>
   /// Null selections and values read as empty, so Equivalent needs no null checks.
   /// </summary>
   public long[] SelectedFields => Selected ?? [];
   public IReadOnlyDictionary<long, string> FieldValues => Values ?? new Dictionary<long, string>();
   /// <summary>
   /// Texts are compared trimmed and selections regardless of order, so [3, 1] matches [1, 3]. A
   /// repeated id still differs, as in [1, 1] against [1]. Field values need the same key count and
   /// equal trimmed values per key.
   /// </summary>
   public bool Equivalent(FormAnswer other) => MedicationPlanAvailable == other.MedicationPlanAvailable
       && State == other.State && Yes == other.Yes && Text.Trim() == other.Text.Trim()
       && OtherComplaints.Trim() == other.OtherComplaints.Trim()
       && SelectedFields.Order().SequenceEqual(other.SelectedFields.Order())
       && FieldValues.Count == other.FieldValues.Count
       && FieldValues.All(v => other.FieldValues.TryGetValue(v.Key, out var current) && current.Trim() == v.Value.Trim());
}

/// <summary>
/// Lädt die Formularvorlage und prüft, ob der Ablauf vollständig ist.
/// </summary>
public sealed class FormQuestionnaireDefinition {
   public int Version { get; set; }
   public string Source { get; set; } = "";
   public string ImportedOn { get; set; } = "";
   public long StartNodeId { get; set; }
   public long[] TerminalNodeIds { get; set; } = [];
    public long[] IntroFieldIds { get; set; } = [];
    public long[] IgnoredFieldIds { get; set; } = [];
    public List<FormQuestion> Nodes { get; set; } = [];
    public List<FormField> Fields { get; set; } = [];
    public List<string> AppliedMigrations { get; set; } = [];
   /// <summary>
   /// Filled only by Validate.
   /// </summary>
   private Dictionary<long, FormQuestion> byId = [];

   public IReadOnlyList<string> ImportNotes { get; private set; } = [];
   public FormQuestion Node(long id) => byId.TryGetValue(id, out var node) ? node : throw new InvalidDataException("Unbekannte Frage in der Formularvorlage.");
   public FormField[] FieldsFor(long id) => Fields.Where(f => f.NodeId == id).ToArray();
   /// <summary>
   /// A null successor counts as terminal, so a question without a next node ends its branch.
   /// </summary>
   public bool IsTerminal(long? id) => id is null || TerminalNodeIds.Contains(id.Value);

   public static FormQuestionnaireDefinition Load() {
      using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("ANNA.Assets.NewPatientQuestionnaire.json")
 ?? throw new InvalidDataException("Die Formularvorlage fehlt.");
      using StreamReader reader = new(stream);
      return Parse(reader.ReadToEnd());
   }

   public static FormQuestionnaireDefinition Parse(string json) {
      // Names match case-insensitively against the JsonPropertyName names or, where none is given,
      // the C# property names. A JSON null throws here instead of returning null.
      var definition = JsonSerializer.Deserialize<FormQuestionnaireDefinition>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
           ?? throw new InvalidDataException("Die Formularvorlage ist leer.");
      definition.Validate();
      return definition;
   }

   public void Validate() {
      // Requires version 1, between 1 and 2000 nodes, at most 20000 fields, and unique ids among
      // nodes and among fields.
      if (Version != 1 || Nodes.Count is 0 or > 2_000 || Fields.Count > 20_000 || Nodes.Select(n => n.Id).Distinct().Count() != Nodes.Count || Fields.Select(f => f.Id).Distinct().Count() != Fields.Count)
          throw new InvalidDataException("Die Formularvorlage enthält ungültige oder doppelte Kennungen.");
      // Duplicate keys cannot occur here because node ids were checked for uniqueness above.
      byId = Nodes.ToDictionary(n => n.Id);
      // Terminal ids must not name existing nodes, because they stand for successors absent from
      // the node list.
      if (!byId.ContainsKey(StartNodeId) || TerminalNodeIds.Any(byId.ContainsKey)) throw new InvalidDataException("Der Formularablauf hat keinen eindeutigen Anfang oder Abschluss.");
      if (Nodes.Any(n => n.Kind is not ("jn" or "text" or "eingabe" or "node" or "auswahl" or "zahl") || string.IsNullOrWhiteSpace(n.Text)) || Fields.Any(f => f.Kind is not ("check" or "eingabe" or "eo") || string.IsNullOrWhiteSpace(f.Label)))
          throw new InvalidDataException("Die Formularvorlage enthält einen unbekannten Feldtyp oder einen leeren Text.");
      // Every intro or ignored id must name an existing field, and no id may appear in both lists.
      if (IntroFieldIds.Concat(IgnoredFieldIds).Any(id => Fields.All(f => f.Id != id)) || IntroFieldIds.Intersect(IgnoredFieldIds).Any())
          throw new InvalidDataException("Ein Einleitungsfeld fehlt oder wurde widersprüchlich zugeordnet.");
      // reached holds nodes already walked. active holds the nodes on the current recursion path,
      // so meeting an active node again means a loop.
      var reached = new HashSet<long>(); var active = new HashSet<long>();
      void Visit(long? id) {
          if (IsTerminal(id)) return;
          if (!byId.TryGetValue(id!.Value, out var node)) throw new InvalidDataException($"Im aktiven Formularablauf fehlt die Folgefrage {id}.");
          if (active.Contains(id.Value)) throw new InvalidDataException("Der Formularablauf enthält eine Schleife.");
          // A node reached by a second path is not walked again, which keeps the walk linear in
          // the number of nodes.
          if (!reached.Add(id.Value)) return;
          active.Add(id.Value); Visit(node.NextTrue); Visit(node.NextFalse); active.Remove(id.Value);
          // These checks run only for reachable nodes, after both branches have been walked.
          if (node.Kind is "node" or "auswahl" && FieldsFor(node.Id).Length == 0) throw new InvalidDataException("Zu einer Auswahlfrage fehlen die Antwortfelder.");
          // For example, a Minimum of 35.5 passes, while 35.25 fails because rounding to one place
          // changes it. The default must also lie between Minimum and Maximum.
          if (node.Kind == "zahl")
              if (node.Minimum > node.Maximum || node.Minimum < -1_000_000 || node.Maximum > 1_000_000 || node.DefaultValue < node.Minimum || node.DefaultValue > node.Maximum || decimal.Round(node.Minimum, 1) != node.Minimum || decimal.Round(node.Maximum, 1) != node.Maximum || decimal.Round(node.DefaultValue, 1) != node.DefaultValue)
                  throw new InvalidDataException("Bitte gültige Zahlengrenzen und einen passenden Vorgabewert mit höchstens einer Nachkommastelle eingeben.");
      }
      Visit(StartNodeId);
      var notes = new List<string>();
      // Unreachable nodes are only reported. They passed the kind and text check but never get the
      // field or number checks.
      foreach (var node in Nodes.Where(n => !reached.Contains(n.Id))) notes.Add($"Frage {node.Id} ist vom Einstieg {StartNodeId} aus nicht erreichbar und wird nicht gestellt.");
      // A field tied to an existing but unreachable node passes silently. A field with no node or
      // an unknown node must be listed as ignored or intro.
      foreach (var f in Fields.Where(f => !f.NodeId.HasValue || !byId.ContainsKey(f.NodeId.Value))) {
          if (IgnoredFieldIds.Contains(f.Id)) notes.Add($"Feld {f.Id} ({f.Label}) wird auf Benutzerwunsch nicht abgefragt.");
          else if (IntroFieldIds.Contains(f.Id)) notes.Add($"Feld {f.Id} ({f.Label}) wird im Einleitungsformular gezeigt; die Quellfrage {f.NodeId} fehlt.");
          else throw new InvalidDataException("Ein Antwortfeld ist keiner Frage zugeordnet.");
      }
      foreach (var id in TerminalNodeIds) notes.Add($"Folgeknoten {id} wird lokal als Abschluss behandelt; in der Quelltabelle fehlt dieser Datensatz.");
      ImportNotes = notes;
   }

   /// <summary>
   /// Example: "Wie alt?&lt;br/&gt;  Bitte &amp;amp;  &lt;b&gt;Jahre&lt;/b&gt;" becomes "Wie alt?\n
   /// Bitte &amp; Jahre". Tags are stripped before decoding, so an encoded "&amp;lt;b&amp;gt;"
   /// survives as literal text.
   /// </summary>
   public static string Plain(string? value) {
      string text = Regex.Replace(value ?? "", "<br\\s*/?>", "\n", RegexOptions.IgnoreCase);
      text = WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]+>", "")).Replace("\r", "");
      text = Regex.Replace(text, "[ \\t]+", " ");
      // Two or more consecutive line breaks, with any blank lines between them, collapse into one.
      return Regex.Replace(text, "[ \\t]*\\n(?:[ \\t]*\\n)+", "\n").Trim();
   }
}

public sealed class FormQuestion {
   [JsonPropertyName("nodeid")] public long Id { get; set; }
   [JsonPropertyName("frage")] public string Text { get; set; } = "";
   [JsonIgnore] public string DisplayText => FormQuestionnaireDefinition.Plain(Text);
   /// <summary>
   /// The first line is the main text. HelpText returns the trimmed rest, or empty when there is
   /// only one line.
   /// </summary>
   [JsonIgnore] public string MainText => DisplayText.Split('\n', 2)[0].Trim();
   [JsonIgnore] public string HelpText => DisplayText.Contains('\n') ? DisplayText.Split('\n', 2)[1].Trim() : "";
   [JsonPropertyName("feldbezeichnung")] public string Key { get; set; } = "";
   [JsonPropertyName("feldtyp")] public string Kind { get; set; } = "";
   [JsonPropertyName("nextnodetrue")] public long? NextTrue { get; set; }
   [JsonPropertyName("nextnodefalse")] public long? NextFalse { get; set; }
   [JsonPropertyName("kategorie")] public string Category { get; set; } = "";
   /// <summary>
   /// True when the key is "symptome" or the category or main text contains either German term,
   /// ignoring case.
   /// </summary>
   [JsonIgnore] public bool AsksComplaints => Key.Equals("symptome", StringComparison.OrdinalIgnoreCase) || Category.Contains("Beschwerden", StringComparison.OrdinalIgnoreCase)
       || Category.Contains("Symptom", StringComparison.OrdinalIgnoreCase)
       || MainText.Contains("Beschwerden", StringComparison.OrdinalIgnoreCase) || MainText.Contains("Symptom", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Without JsonPropertyName these bind by property name. Maximum defaults to 1000 when the
    /// template omits it.
    /// </summary>
    public decimal Minimum { get; set; }
    public decimal Maximum { get; set; } = 1_000;
    public decimal DefaultValue { get; set; }
    public string Unit { get; set; } = "";
   public bool OffersMedicationPlan { get; set; }
   public bool ActivityQuestion { get; set; }
   public bool SkipIfNoActivity { get; set; }
}

public sealed class FormField {
   [JsonPropertyName("feldid")] public long Id { get; set; }
   [JsonPropertyName("feldbezeichnung")] public string Label { get; set; } = "";
   [JsonPropertyName("feldtyp")] public string Kind { get; set; } = "";
   [JsonPropertyName("nodeid")] public long? NodeId { get; set; }
   [JsonPropertyName("entweder")] public string Either { get; set; } = "";
   [JsonPropertyName("oder")] public string Or { get; set; } = "";
}
