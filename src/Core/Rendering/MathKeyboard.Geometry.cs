using System.Drawing;
using Caldarix.Core.Editor;
using CSharpMath.Rendering.FrontEnd;
using Color = Caldarix.Core.Structures.Color;
using List = CSharpMath.Atom.MathList;

namespace Caldarix.Core.Rendering;

// Boxes are RectangleF in math coordinates (y up), so a box's Bottom is its upper edge.
// Geometry: canvas points are in the painter's canvas pixels (y down). The display's Position (set by
// Placement when the painter draws it) is its origin in math coordinates, where canvas (x, y) is math (x, -y).
public partial class MathKeyboard
{
	Layout Layout => _layout ??= new Layout(MathList, Display);

	PointF Origin => Display?.Position ?? default;

	/// <summary>Canvas point of math-relative (x, y) (relative to the display origin).</summary>
	PointF ToCanvas(float x, float y) => Placement.ToCanvas(Origin.X + x, Origin.Y + y);

	/// <summary>Display-relative math point of a canvas point.</summary>
	PointF FromCanvas(PointF p) => new(p.X - Origin.X, -p.Y - Origin.Y);

	/// <summary>The typeset formula in canvas pixels: where it is drawn, its width and height.</summary>
	public RectangleF Measure => Display == null ? RectangleF.Empty
		: new RectangleF(ToCanvas(0, Display.Ascent), new SizeF(Display.Width, Display.Ascent + Display.Descent));

	/// <summary>The caret's point on its baseline, in canvas pixels.</summary>
	PointF CaretPoint => Layout[_list] is { } r ? ToCanvas(r.Xs[Math.Min(_index, r.Xs.Length - 1)], r.Y) : ToCanvas(0, 0);

	float DropRadius => Font.PointSize / 4;

	public void DrawCaret(ICanvas canvas, Color color)
	{
		if (!ShowCaret || Caret is not { } caret || Layout[_list] is not { } r) return;
		// As tall as the atoms beside it (an empty list: the list's height).
		RectangleF? near = null;
		for (int k = _index - 1; k <= _index; k++)
			if (k >= 0 && k < r.Boxes.Length && r.Boxes[k] is { } b) near = near is { } n ? RectangleF.Union(n, b) : b;
		var box = near ?? new RectangleF(0, r.Bottom, 0, r.Ascent + r.Descent);
		var w = Math.Max(2f, caret.PointSize / 16);
		var top = ToCanvas(r.Xs[Math.Min(_index, r.Xs.Length - 1)], box.Bottom);
		canvas.CurrentStyle = PaintStyle.Fill;
		canvas.CurrentColor = color;
		canvas.FillRect(top.X - w / 2, top.Y, w, box.Height);
	}

	public void DrawSelectionRect(ICanvas canvas, Color color)
	{
		if (!HasSelection || Layout[_selList] is not { } r) return;
		int end = SelectionEndIndex.Value;
		var box = new RectangleF(r.Xs[_selStart], r.Bottom, r.Xs[end] - r.Xs[_selStart], r.Ascent + r.Descent);
		for (int i = _selStart; i < end; i++) if (r.Boxes[i] is { } b) box = RectangleF.Union(box, b);
		var topLeft = ToCanvas(box.Left, box.Bottom);
		canvas.CurrentStyle = PaintStyle.Fill;
		canvas.CurrentColor = color;
		canvas.FillRect(topLeft.X, topLeft.Y, box.Width, box.Height);
		DragDropsOfSelection(canvas, color);
	}

	/// <summary>Draws the two round selection handles, hanging below SelectionDrop1 and SelectionDrop2.</summary>
	public void DragDropsOfSelection(ICanvas canvas, Color color)
	{
		if (_selList == null) return;
		canvas.CurrentStyle = PaintStyle.Fill;
		canvas.CurrentColor = color;
		foreach (var d in new[] { SelectionDrop1, SelectionDrop2 })
		{
			using var path = canvas.StartNewPath();
			path.Foreground = color;
			for (int k = 0; k <= 24; k++)
			{
				var t = k * MathF.Tau / 24;
				float x = d.X + DropRadius * MathF.Cos(t), y = d.Y + DropRadius * (1 + MathF.Sin(t));
				if (k == 0) path.MoveTo(x, y); else path.LineTo(x, y);
			}
			path.CloseContour();
		}
	}

	public bool IsLeftDropSelected(PointF point) => _selList != null && Near(point, SelectionDrop1);
	public bool IsRightDropSelected(PointF point) => _selList != null && Near(point, SelectionDrop2);

	bool Near(PointF p, PointF drop) => MathF.Abs(p.X - drop.X) <= 3 * DropRadius && p.Y >= drop.Y - 2 * DropRadius && p.Y <= drop.Y + 4 * DropRadius;

	/// <summary>Puts the caret at the caret position nearest to a canvas point.</summary>
	public void MoveCaretToPoint(PointF point)
	{
		var m = FromCanvas(point);
		float best = float.MaxValue;
		foreach (var (list, r) in Layout.Rows)
		{
			// Outside the list's height counts double; inside, the nearer its middle the better.
			float dy = (m.Y > r.Top ? m.Y - r.Top : m.Y < r.Bottom ? r.Bottom - m.Y : 0) * 2 + MathF.Abs(m.Y - (r.Top + r.Bottom) / 2) * 0.3f;
			for (int i = 0; i <= list.Count; i++)
			{
				if (!Valid(list, i)) continue;
				float score = MathF.Abs(m.X - r.Xs[i]) + dy;
				if (score < best) (best, _list, _index) = (score, list, i);
			}
		}
		RaiseRedrawRequested();
		CursorMoved?.Invoke(CaretPoint);
	}

	/// <summary>Selects the atom at a canvas point (the innermost one whose box holds it, else the nearest) and places the handles.</summary>
	public void ConsiderSelectionPoint(PointF point)
	{
		var m = FromCanvas(point);
		(List list, int index, float score)? best = null;
		foreach (var (list, r) in Layout.Rows)
			for (int i = 0; i < list.Count; i++)
			{
				if (r.Boxes[i] is not { } b || MathAtoms.IsHole(list[i])) continue;
				float dx = Math.Max(0, Math.Max(b.Left - m.X, m.X - b.Right)), dy = Math.Max(0, Math.Max(b.Top - m.Y, m.Y - b.Bottom));
				float score = (dx + dy) * 1e4f + b.Width * b.Height;
				if (best is not { } x || score < x.score) best = (list, i, score);
			}
		if (best is not { } sel)
		{
			SelectionMode = false; // nothing to select
			return;
		}
		(_selList, _selStart, SelectionEndIndex) = (sel.list, sel.index, sel.index + 1);
		PlaceDrops();
	}

	/// <summary>Moves the selection's start to the index nearest to a math point (canvas x, -canvas y).</summary>
	public void SetSelectionStartIndex(PointF point)
	{
		if (_selList == null || SelectionEndIndex is not int end) return;
		_selStart = Math.Min(Nearest(point), end - 1);
	}

	/// <summary>Moves the selection's end to the index nearest to a math point (canvas x, -canvas y).</summary>
	public void SetSelectionEndIndex(PointF point)
	{
		if (_selList == null || SelectionEndIndex == null) return;
		SelectionEndIndex = Math.Max(Nearest(point), _selStart + 1);
	}

	int Nearest(PointF mathPoint)
	{
		var xs = Layout[_selList]?.Xs;
		if (xs == null) return 0;
		float x = mathPoint.X - Origin.X;
		int best = 0;
		for (int i = 1; i < xs.Length; i++) if (MathF.Abs(xs[i] - x) < MathF.Abs(xs[best] - x)) best = i;
		return best;
	}

	void PlaceDrops()
	{
		if (Layout[_selList] is not { } r) return;
		SelectionDrop1 = ToCanvas(r.Xs[_selStart], r.Bottom);
		SelectionDrop2 = ToCanvas(r.Xs[SelectionEndIndex.Value], r.Bottom);
	}
}
