using CSharpMath.Atom;
using CSharpMath.Atom.Atoms;
using List = CSharpMath.Atom.MathList;

namespace Caldarix.Core.Editor;

/// <summary>Structure helpers for the editor: the lists the caret can enter, symbol counts, empty slots.</summary>
internal static class MathAtoms
{
	public static MathAtom Hole() => LaTeXSettings.Placeholder;

	/// <summary>A placeholder without scripts: an empty slot the caret sits on.</summary>
	public static bool IsHole(MathAtom a) => a is Placeholder && a.Superscript.Count == 0 && a.Subscript.Count == 0;

	public static bool IsEmpty(List l) => l.All(a => a is Style || IsHole(a));

	/// <summary>Puts a placeholder into a list left without content.</summary>
	public static void FillHole(List l)
	{
		if (l.All(a => a is Style)) l.Add(Hole());
	}

	/// <summary>The atom's own inner lists (not its scripts), in reading order.</summary>
	public static IEnumerable<List> Own(MathAtom a) => a switch
	{
		Fraction f => [f.Numerator, f.Denominator],
		Radical r => [r.Degree, r.Radicand],
		Inner { InnerList: [Table t] } => t.Cells.SelectMany(row => row), // a bracketed matrix: straight to its cells
		Inner i => [i.InnerList],
		Colored c => [c.InnerList],
		Accent c => [c.InnerList],
		Table t => t.Cells.SelectMany(row => row),
		_ => [],
	};

	/// <summary>The lists the caret walks through inside an atom: own lists, then subscript, then superscript.</summary>
	public static List<List> Slots(MathAtom a) =>
		Own(a).Concat(a.ScriptsAllowed ? [a.Subscript, a.Superscript] : []).Where(l => l is { Count: > 0 }).ToList();

	/// <summary>Symbols counted for the free tier: atoms, recursively; placeholders, colour, style and space atoms do not count.</summary>
	public static int Count(IEnumerable<MathAtom> atoms) =>
		atoms.Sum(a => (a is Placeholder or Colored or Style or Space ? 0 : 1) + Own(a).Append(a.Subscript).Append(a.Superscript).Sum(l => l == null ? 0 : Count(l)));

	/// <summary>The atom whose slot is <paramref name="target"/>, with the list and index it sits at.</summary>
	public static (List Parent, int Index, MathAtom Atom)? Find(List root, List target)
	{
		for (int i = 0; i < root.Count; i++)
			foreach (var s in Slots(root[i]))
				if (ReferenceEquals(s, target)) return (root, i, root[i]);
				else if (Find(s, target) is { } found) return found;
		return null;
	}

	/// <summary>The first empty slot (depth first) among atoms[from..to) of list.</summary>
	public static (List List, int Index)? FirstHole(List list, int from, int to)
	{
		for (int i = from; i < to; i++)
		{
			if (list[i] is Placeholder) return (list, i);
			foreach (var s in Slots(list[i]))
				if (FirstHole(s, 0, s.Count) is { } h) return h;
		}
		return null;
	}
}
