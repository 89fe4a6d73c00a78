/*
 * Computes a linear display order for a questionnaire whose questions link to follow-up questions,
 * and rewires those links to move one question or a whole yes/no branch in front of another
 * question. Ordered walks the questions reachable from the start, sorts them topologically and
 * appends the unreachable ones. MoveBefore works on a clone: it uses Ordered and postdominator
 * sets to find the enclosing branch block, relinks predecessors, the start and the block's exits,
 * then validates and reorders. Missing references and terminal references are both compared as
 * End.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ANNA;

/// <summary>Repräsentiert die Sprunglogik als Startfrage plus explizite
/// Abschluss-Sentinelwerte und zeigt sie geordnet linear an.</summary>
public static class QuestionnaireOrdering
{
	/// <summary>
	/// Virtual node after every question; it is never a key in the node dictionary.
	/// </summary>
	const long End = long.MinValue;

	/// <summary>Fehlende Referenz ist nur nach Normalisierung äquivalent zum
	/// expliziten Ende; serialisiert bleiben Referenz und Sentinel getrennt.</summary>
	static long Normalize(FormQuestionnaireDefinition d, long? id) => d.IsTerminal(id) ? End : id!.Value;
	/// <summary>
	/// Kind "jn" contributes both branches, every other kind only NextTrue; duplicates collapse, so
	/// equal branches count as one edge.
	/// </summary>
	static long[] Next(FormQuestionnaireDefinition d, FormQuestion q)
	{
		var refs = q.Kind == "jn"
			? new[] { Normalize(d, q.NextTrue), Normalize(d, q.NextFalse) }
			: new[] { Normalize(d, q.NextTrue) };
		return refs.Distinct().ToArray();
	}
	/// <summary>Geordnete lineare Anzeigereihenfolge (keine Gültigkeitsregel).</summary>
	public static IReadOnlyList<FormQuestion> Ordered(FormQuestionnaireDefinition d)
	{
		// Erreichbare Knoten; unerreichbare bleiben unverändert am Ende.
		var nodes = d.Nodes.ToDictionary(q => q.Id);
		var reachable = new HashSet<long>();
		void Reach(long id)
		{
			// Add returning false stops revisits, so the walk also ends on cycles.
			if (id == End || !reachable.Add(id)) return;
			if (!nodes.TryGetValue(id, out var q)) throw new InvalidDataException("Eine Folgefrage fehlt.");
			foreach (var n in Next(d, q)) Reach(n);
		}
		Reach(d.StartNodeId);
		// Only edges from reachable questions are counted, so unreachable predecessors never block
		// a question.
		var incoming = reachable.ToDictionary(id => id, _ => 0);
		foreach (var id in reachable) foreach (var n in Next(d, nodes[id]))
				if (n != End) incoming[n]++;
		var order = new List<FormQuestion>();
		while (incoming.Count > 0)
		{
			// Picks the first ready question in stored order, which keeps ties stable. Example:
			// A(jn→B,C), B→C, C→End gives counts A0,B1,C2, so the order is A, B, C. If nothing is
			// ready while counts remain, there is a cycle.
			var n = d.Nodes.FirstOrDefault(q => incoming.TryGetValue(q.Id, out var c) && c == 0)
				?? throw new InvalidDataException("Der Fragebogen enthält eine Schleife.");
			incoming.Remove(n.Id); order.Add(n);
			foreach (var next in Next(d, n)) if (next != End) incoming[next]--;
		}
		order.AddRange(d.Nodes.Where(n => !reachable.Contains(n.Id)));
		return order;
	}

	/// <summary>Verschiebt eine Normale oder einen gemeinsamen JN-Ast; der
	/// gespeicherte Fragebogen bleibt unverändert. Fehlende Endreferenzen sind für
	/// die Regeln äquivalent zum expliziten Ende-Sentinel.</summary>
	public static FormQuestionnaireDefinition MoveBefore(FormQuestionnaireDefinition original, long selected, long? before)
{
	var d = QuestionnaireStore.Clone(original);
	// End is appended so End is a valid target, meaning a move to the end.
	var ordered = Ordered(d).Select(q => q.Id).Append(End).ToArray();
	var target = Normalize(d, before);
	if (!ordered.Contains(selected) || !ordered.Contains(target) || selected == target) return d;
	// Postdominatoren des Zielgraphen: Jede gemeinsame Nachfolgefrage beider
	// Verzweigungsseiten bestimmt den vollständigen verschiebbaren JN-Ast.
	var post = new Dictionary<long, HashSet<long>>{[End] = new() { End }};
	// Memoized: a question plus the intersection of its successors' sets; every set contains End
	// by induction.
	HashSet<long> Post(long id)
	{
		if (post.TryGetValue(id, out var p)) return p;
		var refs = Next(d, d.Node(id)); 
		var result = new HashSet<long>(Post(refs[0]));
		foreach (var r in refs.Skip(1)) result.IntersectWith(Post(r));
		result.Add(id); post[id] = result; return result;
	}
	Post(d.StartNodeId);
	var joins = new List<(long Root, long Join, HashSet<long> Members)>();
	foreach (var n in d.Nodes.Where(n => post.ContainsKey(n.Id) && n.Kind == "jn" && Normalize(d, n.NextTrue) != Normalize(d, n.NextFalse)))
	{
		var a = Normalize(d, n.NextTrue);
		var b = Normalize(d, n.NextFalse);
		// End is last in display order and postdominates both sides, so First always finds a join.
		var join = ordered.First(id => Post(a).Contains(id) && Post(b).Contains(id));
		var members = new HashSet<long>();
		// Collects the branch from its root up to, but not including, the join.
		void Collect(long id)
		{
			if (id == join || id == End || !members.Add(id)) return;
			foreach (var nx in Next(d, d.Node(id))) Collect(nx);
		}
		Collect(n.Id);
		joins.Add((n.Id, join, members));
	}
	(long Root, long Join, HashSet<long> Members) best = joins
		.Where(b => b.Members.Contains(selected))
		.OrderByDescending(b => b.Members.Count)
		.FirstOrDefault();
	long? Ref(long id) => id == End ? null : id;
	// Without a block, only the selected question moves, and its exit is NextTrue.
	long root = best.Members is null ? selected : best.Root;
	long successor = best.Members is null ? Normalize(d, d.Node(root).NextTrue) : best.Join;
	var moved = best.Members ?? new HashSet<long> { selected };
	if (moved.Contains(target)) return d;
	if (moved.Count == d.Nodes.Count || d.StartNodeId == root && successor == End)
		throw new InvalidDataException("Der ganze Fragebogen kann nicht hinter seinen Abschluss verschoben werden.");
	// Von außen darf nur die Wurzel des verschobenen Blocks angesprungen werden.
	foreach (var n in d.Nodes.Where(n => !moved.Contains(n.Id))) if (Next(d, n).Any(id => moved.Contains(id) && id != root)) throw new InvalidDataException("Diese Fragen haben gemeinsame Verzweigungen. Bitte ihre Folgefragen zuerst im Editor vereinfachen.");

	// Detach: predecessors of the root skip to the successor; Ref turns End back into null.
	foreach (var n in d.Nodes.Where(n => !moved.Contains(n.Id)))
	{
		if (Normalize(d, n.NextTrue) == root) n.NextTrue = Ref(successor);
		if (Normalize(d, n.NextFalse) == root) n.NextFalse = Ref(successor);
	}
	if (d.StartNodeId == root) d.StartNodeId = successor;
	// Insert: anything leading to the target now leads to the root. This runs after detaching, so
	// a block already sitting before the target is relinked to itself.
	foreach (var n in d.Nodes.Where(n => !moved.Contains(n.Id)))
	{
		if (Normalize(d, n.NextTrue) == target) n.NextTrue = root;
		if (Normalize(d, n.NextFalse) == target) n.NextFalse = root;
	}
	if (d.StartNodeId == target) d.StartNodeId = root;
	// Exits of the block that led to the old successor now lead to the target.
	foreach (var n in d.Nodes.Where(n => moved.Contains(n.Id)))
	{
		if (Normalize(d, n.NextTrue) == successor) n.NextTrue = Ref(target);
		if (Normalize(d, n.NextFalse) == successor) n.NextFalse = Ref(target);
	}
	d.Validate(); d.Nodes = Ordered(d).ToList(); return d;
}
}
