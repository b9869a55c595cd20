/*
 * Walks a typeset CSharpMath display tree alongside the MathList it was built from, and records a
 * Row for each list it reaches: baseline, ascent, descent, one box per atom and one caret x per
 * index. Walk recurses through fraction, radical, inner, accent, limit, colour and table displays,
 * matching each child display to an atom index. Text splits text lines into per-atom boxes glyph
 * by glyph. Rows are built once in the constructor and read through the indexer, which returns
 * null for any list that was not laid out.
 */
using System.Drawing;
using CSharpMath;
using CSharpMath.Atom.Atoms;
using CSharpMath.Display;
using CSharpMath.Display.Displays;
using CSharpMath.Rendering.BackEnd;
using List = CSharpMath.Atom.MathList;

namespace Caldarix.Core.Rendering;

/// <summary>
/// Where each list of a typeset formula lies: for every MathList its baseline, height and the x of each caret
/// index, and a box per atom. Math coordinates (y up) relative to the root display's position.
/// </summary>
internal sealed class Layout
{
	/// <summary>
	/// Top and Bottom add the ascent and subtract the descent from the baseline Y, because math
	/// coordinates grow upward, so Top is the larger value.
	/// </summary>
	internal sealed class Row
	{
		public float Y, Ascent, Descent;
		/// <summary>
		/// Xs has list.Count + 1 entries, one before each atom and one at the end; Boxes has one
		/// entry per atom and stays null where no display was matched to it.
		/// </summary>
		public float[] Xs;
		public RectangleF?[] Boxes;
		public float Top => Y + Ascent;
		public float Bottom => Y - Descent;
	}

	/// <summary>
	/// Keyed by object identity rather than by any Equals the list type defines, so each list
	/// instance gets its own row.
	/// </summary>
	public readonly Dictionary<List, Row> Rows = new(ReferenceEqualityComparer.Instance);

	public Layout(List root, ListDisplay<Fonts, Glyph> display)
	{
		// Starting from the negated root position cancels the root's own Position inside Walk, so
		// the root origin becomes (0, 0); a null display leaves Rows empty.
		if (display != null) Walk(root, display, new PointF(-display.Position.X, -display.Position.Y));
	}

	public Row this[List list] => list != null && Rows.TryGetValue(list, out var r) ? r : null;

	/// <summary>
	/// p is the display's baseline origin, so the rectangle starts Descent below it and spans
	/// descent plus ascent.
	/// </summary>
	static RectangleF Box(PointF p, IDisplay<Fonts, Glyph> d) => new(p.X, p.Y - d.Descent, d.Width, d.Ascent + d.Descent);

	void Walk(List list, ListDisplay<Fonts, Glyph> display, PointF parent)
	{
		if (list == null || display == null) return;
		// o is this list display's origin relative to the root, the parent origin plus the
		// display's own offset.
		var o = parent.Plus(display.Position);
		var row = new Row { Y = o.Y, Ascent = display.Ascent, Descent = display.Descent, Boxes = new RectangleF?[list.Count], Xs = new float[list.Count + 1] };
		Rows[list] = row;
		// Unions with any earlier box, so an atom drawn as several displays (base, scripts,
		// limits) ends up with one box covering all of them.
		void Add(int k, RectangleF r) => row.Boxes[k] = row.Boxes[k] is { } b ? RectangleF.Union(b, r) : r;
		// Index just after the last matched atom; NextOf starts its search here to pair untyped
		// list displays with atoms in order.
		int next = 0;
		foreach (var c in display.Displays)
		{
			var p = o.Plus(c.Position);
			// A list display that is not on the regular line is a script; IndexInParent names its
			// base atom, which receives the script's box as well.
			if (c is ListDisplay<Fonts, Glyph> { LinePosition: not LinePosition.Regular } s)
			{
				if (s.IndexInParent < 0 || s.IndexInParent >= list.Count) continue;
				var atom = list[s.IndexInParent];
				var script = s.LinePosition == LinePosition.Superscript ? atom.Superscript : atom.Subscript;
				Walk(script, s, o);
				if (this[script] is { } sr) Add(s.IndexInParent, new RectangleF(p.X, sr.Bottom, s.Width, sr.Ascent + sr.Descent));
				continue;
			}
			if (c is TextLineDisplay<Fonts, Glyph> t)
			{
				next = Text(t, p, list.Count, Add);
				continue;
			}
			// Colour and table atoms are typeset as plain list displays; their ranges are not atom indices.
			int k = c is ListDisplay<Fonts, Glyph> ? NextOf(list, next) : c.Range.Location;
			// Displays whose index falls outside the list are skipped, including the -1 that
			// NextOf returns when no colour or table atom remains.
			if (k < 0 || k >= list.Count) continue;
			next = k + 1;
			Add(k, Box(p, c));
			var a = list[k];
			switch (c)
			{
				case FractionDisplay<Fonts, Glyph> f when a is Fraction fa:
					Walk(fa.Numerator, f.Numerator, o);
					Walk(fa.Denominator, f.Denominator, o);
					break;
				case RadicalDisplay<Fonts, Glyph> r when a is Radical ra:
					Walk(ra.Radicand, r.Radicand, o);
					// An empty degree gets no row, so MoveCaretToPoint cannot place the caret
					// inside it.
					if (ra.Degree.Count > 0) Walk(ra.Degree, r.Degree, o);
					break;
				case InnerDisplay<Fonts, Glyph> i when a is Inner ia:
					Walk(ia.InnerList, i.Inner, o);
					break;
				case AccentDisplay<Fonts, Glyph> ac when a is Accent aa:
					Walk(aa.InnerList, ac.Accentee as ListDisplay<Fonts, Glyph>, o);
					break;
				// The limits are drawn above and below the operator rather than beside it, so
				// their rows are merged into the operator's box.
				case LargeOpLimitsDisplay<Fonts, Glyph> l:
					Walk(a.Superscript, l.UpperLimit, o);
					Walk(a.Subscript, l.LowerLimit, o);
					foreach (var lim in new[] { this[a.Superscript], this[a.Subscript] })
						if (lim != null) Add(k, new RectangleF(p.X, lim.Bottom, c.Width, lim.Ascent + lim.Descent));
					break;
				case ListDisplay<Fonts, Glyph> cl when a is Colored ca:
					Walk(ca.InnerList, cl, o);
					break;
				case ListDisplay<Fonts, Glyph> tl when a is Table ta:
					// Cells are nested as a list of row displays, each holding one display per
					// cell; the loops stop at whichever of atom or display counts is smaller.
					var to = o.Plus(tl.Position);
					for (int ri = 0; ri < ta.NRows && ri < tl.Displays.Count; ri++)
						if (tl.Displays[ri] is ListDisplay<Fonts, Glyph> rd)
							for (int ci = 0; ci < ta.Cells[ri].Count && ci < rd.Displays.Count; ci++)
								Walk(ta.Cells[ri][ci], rd.Displays[ci] as ListDisplay<Fonts, Glyph>, to.Plus(rd.Position));
					break;
			}
		}
		row.Xs[list.Count] = o.X + display.Width;
		// Fills from the right: an atom without a box takes the x of the following position; e.g.
		// with Boxes[1] null, Xs[1] equals Xs[2].
		for (int i = list.Count - 1; i >= 0; i--) row.Xs[i] = row.Boxes[i]?.Left ?? row.Xs[i + 1];
	}

	/// <summary>
	/// Returns the first colour or table atom at or after from, or -1 when there is none.
	/// </summary>
	static int NextOf(List list, int from)
	{
		for (int i = from; i < list.Count; i++) if (list[i] is Colored or Table) return i;
		return -1;
	}

	/// <summary>Boxes for the atoms of a text line, glyph by glyph; returns the index after its last atom.</summary>
	static int Text(TextLineDisplay<Fonts, Glyph> t, PointF p, int count, Action<int, RectangleF> add)
	{
		var glyphs = new List<(float L, float R)>();
		foreach (var run in t.Runs)
		{
			var infos = run.Run.GlyphInfos;
			// Advances come from the glyph bounds provider; a glyph beyond the returned array is
			// given zero width.
			var advances = GlyphBoundsProvider.Instance.GetAdvancesForGlyphs(run.Run.Font, infos.Select(g => g.Glyph), infos.Count).Item1.ToArray();
			float x = p.X + run.Position.X;
			for (int g = 0; g < infos.Count; g++)
			{
				var adv = g < advances.Length ? advances[g] : 0;
				glyphs.Add((x, x + adv));
				// The kern after each glyph shifts the start of the next glyph but is not counted
				// in the current glyph's span.
				x += adv + infos[g].KernAfterGlyph;
			}
		}
		// A line without glyphs becomes one span covering its whole width, so every atom still
		// gets a box.
		if (glyphs.Count == 0) glyphs.Add((p.X, p.X + t.Width));
		int gi = 0, end = 0;
		foreach (var atom in t.Atoms)
		{
			// A fused atom stands for several source atoms; part j maps to index
			// IndexRange.Location + j.
			var parts = atom.FusedAtoms is { Count: > 0 } fused ? fused : [atom];
			for (int j = 0; j < parts.Count; j++)
			{
				// n counts the nucleus's characters, with a surrogate pair counted once and a
				// minimum of 1; e.g. nucleus "12" takes two consecutive glyph spans, and its box
				// runs from the first span's left to the second span's right.
				int index = atom.IndexRange.Location + j, n = Math.Max(1, parts[j].Nucleus.Count(ch => !char.IsLowSurrogate(ch)));
				// Glyph indices are clamped to the last span, so running out of glyphs reuses the
				// final glyph instead of throwing.
				var (l, _) = glyphs[Math.Min(gi, glyphs.Count - 1)];
				var (_, r) = glyphs[Math.Min(gi + n - 1, glyphs.Count - 1)];
				gi += n;
				if (index >= 0 && index < count) add(index, new RectangleF(l, p.Y - t.Descent, r - l, t.Ascent + t.Descent));
				end = index + 1;
			}
		}
		return end;
	}
}
