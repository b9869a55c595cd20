/*
 * Edits a formula held in one MathList. The caret is a list plus an index, and a selection is a
 * range within one list; key presses arrive through KeyPress or InsertKeyCommand. Each handler
 * changes the atoms and moves the caret, then KeyPress retypesets, raises CommandPressed, requests
 * a redraw and reports the caret point. Insert enforces a symbol limit while
 * IsMaxSymbolsRestricted is set. Move and Step walk the caret through the slots MathAtoms reports,
 * while Norm and Valid keep it off positions right after a placeholder or right before a style
 * atom.
 */
using System.ComponentModel;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Caldarix.Core.Editor;
using Caldarix.Core.Editor.Keyboards;
using CSharpMath.Atom;
using CSharpMath.Atom.Atoms;
using CSharpMath.Display;
using CSharpMath.Display.Displays;
using CSharpMath.Rendering.BackEnd;
using Color = Caldarix.Core.Structures.Color;
using List = CSharpMath.Atom.MathList;
using MathFonts = CSharpMath.Rendering.BackEnd.Fonts;
using MathList = Caldarix.Core.Editor.MathList;

namespace Caldarix.Core.Rendering;

/// <summary>
/// The formula editor: a formula with a caret (a list and an index in it), a selection inside one list, the
/// typeset display and the key handling. Geometry and drawing are in MathKeyboard.Geometry.cs.
/// </summary>
public partial class MathKeyboard : INotifyPropertyChanged
{
	/// <summary>
	/// Insert refuses any edit that would leave more than this many counted symbols in the formula.
	/// </summary>
	public const int MaxFreeSymbols = 20;

	/// <summary>
	/// LaTeX inserted for structural and symbol keys; each \square becomes an empty slot, and
	/// Insert puts the caret on the first of them.
	/// </summary>
	static readonly Dictionary<MathKeyboardInput, string> Templates = new()
	{
		[MathKeyboardInput.Fraction] = @"\frac{\square}{\square}",
		[MathKeyboardInput.SquareRoot] = @"\sqrt{\square}",
		[MathKeyboardInput.NthRoot] = @"\sqrt[\square]{\square}",
		[MathKeyboardInput.RoundBrackets] = @"\left(\square\right)",
		[MathKeyboardInput.SquareBrackets] = @"\left[\square\right]",
		[MathKeyboardInput.CurlyBrackets] = @"\left\{\square\right\}",
		[MathKeyboardInput.AbsoluteValue] = @"\left|\square\right|",
		[MathKeyboardInput.Integral] = @"\int\square",
		[MathKeyboardInput.IntegralWithLimits] = @"\int_{\square}^{\square}\square",
		[MathKeyboardInput.Sum] = @"\sum\square",
		[MathKeyboardInput.SumWithLimits] = @"\sum_{\square}^{\square}\square",
		[MathKeyboardInput.Product] = @"\prod\square",
		[MathKeyboardInput.ProductWithLimits] = @"\prod_{\square}^{\square}\square",
		[MathKeyboardInput.Limit] = @"\lim_{\square}\square",
		[MathKeyboardInput.Sin] = @"\sin\square",
		[MathKeyboardInput.Cos] = @"\cos\square",
		[MathKeyboardInput.Tan] = @"\tan\square",
		[MathKeyboardInput.Cot] = @"\cot\square",
		[MathKeyboardInput.Log] = @"\log\square",
		[MathKeyboardInput.Ln] = @"\ln\square",
		[MathKeyboardInput.Alpha] = @"\alpha",
		[MathKeyboardInput.Beta] = @"\beta",
		[MathKeyboardInput.Gamma] = @"\gamma",
		[MathKeyboardInput.Delta] = @"\delta",
		[MathKeyboardInput.Theta] = @"\theta",
		[MathKeyboardInput.Lambda] = @"\lambda",
		[MathKeyboardInput.Pi] = @"\pi",
		[MathKeyboardInput.Sigma] = @"\sigma",
		[MathKeyboardInput.Phi] = @"\phi",
		[MathKeyboardInput.Omega] = @"\omega",
		[MathKeyboardInput.Multiply] = @"\times",
		[MathKeyboardInput.Divide] = @"\div",
		[MathKeyboardInput.PlusMinus] = @"\pm",
		[MathKeyboardInput.NotEquals] = @"\neq",
		[MathKeyboardInput.LessOrEqual] = @"\leq",
		[MathKeyboardInput.GreaterOrEqual] = @"\geq",
		[MathKeyboardInput.Infinity] = @"\infty",
		[MathKeyboardInput.Partial] = @"\partial",
	};

	/// <summary>
	/// SetFontSize scales the current size, clamped between a quarter of and four times this
	/// initial size.
	/// </summary>
	readonly float _baseFontSize;
	float _fontSize;
	List _list;          // caret: the list it is in and the index of the atom after it
	int _index;
	List _selList;       // selection: atoms [_selStart, SelectionEndIndex) of _selList
	int _selStart;
	Color? _textColor;   // colour of the whole formula (null: the painter's)
	/// <summary>
	/// Set by SetAlertDelegates; InsertLaTeX uses it to report parse errors in text the user typed.
	/// </summary>
	Func<string, string, string, string, Task<bool>> _alert;
	/// <summary>
	/// Layout cache: Typeset clears it, and the Layout property rebuilds it on first use.
	/// </summary>
	Layout _layout;

	public MathKeyboard(float fontSize)
	{
		_baseFontSize = _fontSize = fontSize;
		Font = new MathFonts([], fontSize);
		Caret = new CaretHandle(fontSize);
		// The parameter may be the enum value itself or anything whose ToString parses as one of
		// its names; anything else is ignored.
		InsertKeyCommand = new KeyCommand(p =>
		{
			if (p is MathKeyboardInput k || Enum.TryParse(p?.ToString(), out k)) KeyPress(k, InsertKeyGestures.Default, true);
		});
		// Ensures the formula starts with a placeholder and a display, so geometry and drawing
		// work before the first key press.
		InitializeEmptyPlaceholder();
	}

	public event PropertyChangedEventHandler PropertyChanged;
	public event Action SymbolsCountRestrictionEvent;
	public event Action<PointF> CursorMoved;
	public event Action<MathKeyboardInput> CommandPressed;
	public event EventHandler RedrawRequested;

	/// <summary>The formula. The same object for the keyboard's lifetime.</summary>
	public MathList MathList { get; } = new();
	/// <summary>
	/// Replaced on every Typeset; the Layout is built from whichever display is current.
	/// </summary>
	public ListDisplay<MathFonts, Glyph> Display { get; private set; }
	public MathFonts Font { get; private set; }
	public ICommand InsertKeyCommand { get; }
	public CaretHandle? Caret { get; set; }
	public bool ShowCaret { get; set; } = true;
	public bool IsMaxSymbolsRestricted { get; set; } = true;
	public bool SelectionMode { get; set; }
	public bool IsDraggingLeftDrop { get; set; }
	public bool IsDraggingRightDrop { get; set; }
	public bool ScaleFinished { get; set; }
	public PointF SelectionDrop1 { get; set; }
	public PointF SelectionDrop2 { get; set; }
	/// <summary>End (exclusive) of the selected atoms in the selection's list; null: nothing selected.</summary>
	public int? SelectionEndIndex { get; set; }

	string _latexInsertText;
	public string LatexInsertText { get => _latexInsertText; set => Set(ref _latexInsertText, value); }
	List<MenuItemDisplay> _items = [];
	public List<MenuItemDisplay> Items { get => _items; set => Set(ref _items, value); }
	/// <summary>
	/// Both default to 2; KeyPress clamps them to 1 to 10 when it builds a matrix.
	/// </summary>
	int _matrixRows = 2, _matrixCols = 2;
	public int MatrixRows { get => _matrixRows; set => Set(ref _matrixRows, value); }
	public int MatrixCols { get => _matrixCols; set => Set(ref _matrixCols, value); }
	bool _foreColorButtons;
	public bool IsForeColorButtonsEnabled { get => _foreColorButtons; set => Set(ref _foreColorButtons, value); }
	Microsoft.Maui.Graphics.Color _background = Microsoft.Maui.Graphics.Colors.White;
	public Microsoft.Maui.Graphics.Color BackgroundColor { get => _background; set => Set(ref _background, value); }
	Microsoft.Maui.Graphics.Color _foreground = Microsoft.Maui.Graphics.Colors.Black;

	/// <summary>Colours the selection, or the whole formula when nothing is selected.</summary>
	public Microsoft.Maui.Graphics.Color ForegroundColor
	{
		get => _foreground;
		set
		{
			// A null colour is ignored, so neither the stored value nor the formula changes.
			if (value == null) return;
			Set(ref _foreground, value);
			SetTextColorRecursive(value);
			RaiseRedrawRequested();
		}
	}

	/// <summary>The formula's LaTeX (empty for an empty formula), inside \color{..}{..} when the whole formula was coloured.</summary>
	public string LaTeX
	{
		get
		{
			// All on an empty list is true, so an empty formula also yields "".
			if (MathList.All(MathAtoms.IsHole)) return "";
			var body = MathList.ToString();
			// The whole-formula colour is kept apart from the atoms, so it is added here as a
			// wrapper instead of being part of MathList.
			return _textColor is { } c ? $@"\color{{{LaTeXSettings.ColorToString(c, new())}}}{{{body}}}" : body;
		}
	}

	/// <summary>
	/// Requires SelectionMode, a list, and a non-empty range that lies within that list.
	/// </summary>
	bool HasSelection => SelectionMode && _selList != null && SelectionEndIndex is int e && _selStart < e && e <= _selList.Count;

	/// <summary>
	/// Only the alert delegate is stored.
	/// </summary>
	public void SetAlertDelegates(Func<string, string, string, string, Task<bool>> alert, Func<string, string, string, string, Task<string>> prompt,
		Func<string, string, string[], Task<string>> actionSheet) => _alert = alert;

	public void RaiseRedrawRequested() => RedrawRequested?.Invoke(this, EventArgs.Empty);

	/// <summary>Gives an empty formula one placeholder, so the caret has something to attach to.</summary>
	public void InitializeEmptyPlaceholder()
	{
		if (MathList.Count == 0) MathList.Add(MathAtoms.Hole());
		// The caret returns to the start when there is none yet, or when the formula is just one
		// placeholder.
		if (_list == null || MathList.Count == 1 && MathAtoms.IsHole(MathList[0])) (_list, _index) = (MathList, 0);
		Typeset();
	}

	/// <summary>Pinch: scales the font size by <paramref name="scale"/> (within a quarter and four times the initial size).</summary>
	public void SetFontSize(float scale)
	{
		// !(scale > 0) also rejects NaN. E.g. with base 20 and current 60, a scale of 2 gives 120,
		// which is clamped to 80.
		if (!(scale > 0) || float.IsInfinity(scale)) return;
		_fontSize = Math.Clamp(_fontSize * scale, _baseFontSize / 4, _baseFontSize * 4);
		// The size is fixed per font object, so a new one is created and the formula is retypeset
		// with it.
		Font = new MathFonts([], _fontSize);
		Typeset();
		RaiseRedrawRequested();
	}

	public void SetTextColorRecursive(Color color)
	{
		// Without a selection, opaque black clears _textColor, so LaTeX adds no \color wrapper.
		if (HasSelection)
		{
			int end = SelectionEndIndex.Value;
			// A lone selected colour atom is recoloured in place instead of being nested inside
			// another.
			if (end - _selStart == 1 && _selList[_selStart] is Colored colored) colored.Color = color;
			else
			{
				int count = end - _selStart;
				var inner = new List(_selList.Atoms.GetRange(_selStart, count));
				_selList.RemoveAtoms(_selStart, count);
				_selList.Insert(_selStart, new Colored(color, inner));
				// Keeps the caret on the same atoms after wrapping; e.g. selection [2,5) with the
				// caret at 6 gives 4, at 5 gives 3, and at 3 also gives 3 (just after the new
				// colour atom).
				if (ReferenceEquals(_list, _selList) && _index > _selStart) _index = _index >= end ? _index - count + 1 : _selStart + 1;
				// The selection now covers only the new colour atom.
				SelectionEndIndex = _selStart + 1;
			}
		}
		else _textColor = color is { R: 0, G: 0, B: 0, A: 255 } ? (Color?)null : color;
		Typeset();
	}

	public void KeyPress(MathKeyboardInput input, InsertKeyGestures gesture, bool fromCommand)
	{
		switch (input)
		{
			// Enum values up to 0xFFFF are characters and are typed directly.
			case <= (MathKeyboardInput)0xFFFF: Type((char)input); break;
			case MathKeyboardInput.MathKeyboardBackspaceCommand: Backspace(); break;
			case MathKeyboardInput.MathKeyboardCursorLeftCommand: Move(-1); break;
			case MathKeyboardInput.MathKeyboardCursorRightCommand: Move(1); break;
			case MathKeyboardInput.MathKeyboardReturn: Return(); break;
			case MathKeyboardInput.MathKeyboardHomeCommand: EndSelection(); (_list, _index) = Norm(MathList, 0); break;
			case MathKeyboardInput.Power: Script(true); break;
			case MathKeyboardInput.Subscript: Script(false); break;
			case MathKeyboardInput.Latex: InsertLaTeX(LatexInsertText, true); break;
			case MathKeyboardInput.Matrix:
				var row = string.Join("&", Enumerable.Repeat(@"\square", Math.Clamp(MatrixCols, 1, 10)));
				// Builds a pmatrix of placeholders, rows joined by \\ and cells by &.
				InsertLaTeX(@"\begin{pmatrix}" + string.Join(@"\\", Enumerable.Repeat(row, Math.Clamp(MatrixRows, 1, 10))) + @"\end{pmatrix}", false);
				break;
			default:
				// Inputs without a template change nothing, but still retypeset and raise the
				// events below.
				if (Templates.TryGetValue(input, out var tex)) InsertLaTeX(tex, false);
				break;
		}
		// Runs after every key, so Display and the layout always match the edited atoms.
		Typeset();
		CommandPressed?.Invoke(input);
		RaiseRedrawRequested();
		CursorMoved?.Invoke(CaretPoint);
	}

	void Type(char c)
	{
		if (c is '\n' or '\r') { Return(); return; }
		if (c == '^' || c == '_') { Script(c == '^'); return; }
		// Whitespace, control characters and lone surrogate halves are dropped.
		if (char.IsWhiteSpace(c) || char.IsControl(c) || char.IsSurrogate(c)) return;
		var s = c.ToString();
		var atom = LaTeXSettings.AtomForCommand(s)
			?? (char.IsLetter(c) ? new Variable(s) : char.IsDigit(c) ? new Number(s) : c > 127 ? new Ordinary(s) : null);
		if (atom != null) Insert([atom]);
	}

	void InsertLaTeX(string latex, bool fromUser)
	{
		if (string.IsNullOrWhiteSpace(latex)) return;
		// A parse error inserts nothing; only user-typed LaTeX triggers the alert.
		var (list, error) = LaTeXParser.MathListFromLaTeX(latex);
		if (error != null)
		{
			if (fromUser) _alert?.Invoke("Error", error, null, "Close");
			return;
		}
		Insert(list.Atoms.ToList());
	}

	/// <summary>
	/// Inserts atoms at the caret, replacing the selection or the placeholder there; the caret goes to the first
	/// placeholder of the inserted atoms, else after them. Refused (one restriction event) past the free limit.
	/// </summary>
	bool Insert(IReadOnlyList<MathAtom> atoms)
	{
		var (list, i) = (_list, _index);
		int removed = 0, selected = 0;
		if (HasSelection)
		{
			(list, i, selected) = (_selList, _selStart, SelectionEndIndex.Value - _selStart);
			// Symbols in the selection are subtracted, because the insertion replaces them.
			removed = MathAtoms.Count(list.Atoms.GetRange(i, selected));
		}
		int added = MathAtoms.Count(atoms);
		// E.g. with 19 counted symbols, inserting \frac with two placeholders adds 1 and reaches
		// 20, which is allowed; a further one would make 21 and is refused. Inserts that count 0
		// are never refused.
		if (IsMaxSymbolsRestricted && added > 0 && MathAtoms.Count(MathList) - removed + added > MaxFreeSymbols)
		{
			SymbolsCountRestrictionEvent?.Invoke();
			return false;
		}
		// The selection ends only after the limit check, so a refused insert keeps it.
		EndSelection();
		if (selected > 0) list.RemoveAtoms(i, selected);
		var hole = i < list.Count && list[i] is Placeholder ? list[i] : null;
		// A placeholder at the insertion point is replaced by the new atoms.
		if (hole != null) list.RemoveAt(i);
		for (int k = 0; k < atoms.Count; k++) list.Insert(i + k, atoms[k]);
		// Scripts already attached to the replaced placeholder move onto the last inserted atom,
		// provided it allows scripts and has none of its own.
		if (hole != null && atoms.Count > 0 && atoms[^1] is { ScriptsAllowed: true } last && last.Superscript.Count + last.Subscript.Count == 0)
		{
			last.Superscript.Append(hole.Superscript);
			last.Subscript.Append(hole.Subscript);
		}
		// A list emptied by removing the selection gets a placeholder back.
		MathAtoms.FillHole(list);
		(_list, _index) = MathAtoms.FirstHole(list, i, i + atoms.Count) ?? Norm(list, i + atoms.Count);
		return true;
	}

	/// <summary>Power / subscript: the script of the atom before the caret (or of a new placeholder base).</summary>
	void Script(bool superscript)
	{
		EndSelection();
		var (list, i) = (_list, _index);
		// The base is a placeholder at the caret, else the atom before the caret.
		var b = i < list.Count && list[i] is Placeholder ? list[i] : i > 0 ? list[i - 1] : null;
		// Without a base that allows scripts (e.g. at the start of a list), a new placeholder is
		// inserted as the base.
		if (b is not { ScriptsAllowed: true }) list.Insert(i, b = MathAtoms.Hole());
		var script = superscript ? b.Superscript : b.Subscript;
		// An empty script gets a placeholder so the caret has a place inside it.
		if (script.Count == 0) script.Add(MathAtoms.Hole());
		(_list, _index) = MathAtoms.FirstHole(script, 0, script.Count) ?? (script, script.Count);
	}

	void Backspace()
	{
		if (HasSelection)
		{
			var (list, start, count) = (_selList, _selStart, SelectionEndIndex.Value - _selStart);
			EndSelection();
			list.RemoveAtoms(start, count);
			MathAtoms.FillHole(list);
			(_list, _index) = Norm(list, start);
			return;
		}
		int i = _index;
		while (i > 0 && _list[i - 1] is Style) i--;
		// Style atoms directly before the caret are passed over, so the atom removed is the
		// nearest non-style one.
		if (i > 0)
		{
			_list.RemoveAt(i - 1);
			MathAtoms.FillHole(_list);
			(_list, _index) = Norm(_list, i - 1);
			return;
		}
		// At the start of a slot: find the atom that owns this slot.
		if (MathAtoms.Find(MathList, _list) is not { } found) return;
		var (parent, j, atom) = found;
		if (ReferenceEquals(_list, atom.Superscript) || ReferenceEquals(_list, atom.Subscript))
		{
			// A non-empty script is only stepped out of; an empty one is cleared, which removes it
			// from Slots, and the caret goes after the base.
			if (!MathAtoms.IsEmpty(_list)) { Move(-1); return; }
			_list.Clear();
			(_list, _index) = Norm(parent, j + 1);
		}
		else if (MathAtoms.Own(atom).All(MathAtoms.IsEmpty))
		{
			// When every inner list of the structure is empty, the whole atom is removed.
			parent.RemoveAt(j);
			MathAtoms.FillHole(parent);
			(_list, _index) = Norm(parent, j);
		}
		else Move(-1);
	}

	/// <summary>Return leaves the current slot to just after its structure; at the top level it goes to the end.</summary>
	void Return()
	{
		EndSelection();
		(_list, _index) = MathAtoms.Find(MathList, _list) is { } f ? Norm(f.Parent, f.Index + 1) : Norm(MathList, MathList.Count);
	}

	void Move(int dir)
	{
		if (HasSelection)
		{
			(_list, _index) = Norm(_selList, dir < 0 ? _selStart : SelectionEndIndex.Value);
			EndSelection();
			return;
		}
		EndSelection();
		(List, int) pos = (_list, _index);
		// Caps the number of steps so the walk always ends; a null Step means the caret is at the
		// formula's outer edge.
		for (int guard = 0; guard < 10000; guard++)
		{
			if (Step(pos, dir) is not { } next) return;
			pos = next;
			// Steps are repeated until a position passes Valid.
			if (Valid(pos.Item1, pos.Item2)) { (_list, _index) = pos; return; }
		}
	}

	/// <summary>One caret step: over an atom, into its first/last slot, to the next/previous slot, or out.</summary>
	(List, int)? Step((List List, int Index) p, int dir)
	{
		var (list, i) = p;
		// Moving right over an atom that has slots enters its first slot at index 0; moving left
		// enters its last slot at its end.
		if (dir > 0 && i < list.Count) return MathAtoms.Slots(list[i]) is { Count: > 0 } s ? (s[0], 0) : (list, i + 1);
		if (dir < 0 && i > 0) return MathAtoms.Slots(list[i - 1]) is { Count: > 0 } s ? (s[^1], s[^1].Count) : (list, i - 1);
		if (MathAtoms.Find(MathList, list) is not { } found) return null;
		var (parent, j, atom) = found;
		var slots = MathAtoms.Slots(atom);
		// Index of the current slot among the owner's slots, shifted one in the direction of
		// travel.
		int k = slots.FindIndex(s => ReferenceEquals(s, list)) + dir;
		if (k >= 0 && k < slots.Count) return (slots[k], dir > 0 ? 0 : slots[k].Count);
		// Past the last or first slot, the caret leaves the structure: after the owner going
		// right, before it going left.
		return (parent, dir > 0 ? j + 1 : j);
	}

	/// <summary>The place right after an empty slot is the slot itself; the place before a style atom (\\textstyle in matrix cells) is the place after it.</summary>
	static bool Valid(List list, int i) => !(i > 0 && MathAtoms.IsHole(list[i - 1])) && !(i < list.Count && list[i] is Style);

	/// <summary>
	/// E.g. [□] with i = 1 gives 0: the position after a placeholder becomes the placeholder
	/// itself, and style atoms are skipped forward.
	/// </summary>
	static (List, int) Norm(List list, int i)
	{
		i = Math.Clamp(i, 0, list.Count);
		while (i > 0 && MathAtoms.IsHole(list[i - 1])) i--;
		while (i < list.Count && list[i] is Style) i++;
		return (list, i);
	}

	bool Contains(List list) => ReferenceEquals(list, MathList) || MathAtoms.Find(MathList, list) != null;

	/// <summary>Ends the selection (a key press consumes it); the caret shows again.</summary>
	void EndSelection()
	{
		if (_selList == null) return;
		_selList = null;
		SelectionEndIndex = null;
		SelectionMode = false;
	}

	void Typeset()
	{
		// If the caret's list was removed from the formula, the caret moves to the end of the
		// formula.
		if (_list == null || !Contains(_list)) (_list, _index) = Norm(MathList, MathList.Count);
		var previous = Display;
		Display = Typesetter.CreateLine(MathList, Font, TypesettingContext.Instance, LineStyle.Display);
		if (_textColor is { } c) Display.SetTextColorRecursive(c);
		Placement.Inherit(previous, Display);
		// Clears the cached layout, because it was built from the old display.
		_layout = null;
	}

	bool Set<T>(ref T field, T value, [CallerMemberName] string name = null)
	{
		// Equal values raise no PropertyChanged.
		if (EqualityComparer<T>.Default.Equals(field, value)) return false;
		field = value;
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
		return true;
	}

	/// <summary>
	/// Always executable; CanExecuteChanged has empty accessors, so handlers are never stored.
	/// </summary>
	sealed class KeyCommand(Action<object> run) : ICommand
	{
		public event EventHandler CanExecuteChanged { add { } remove { } }
		public bool CanExecute(object parameter) => true;
		public void Execute(object parameter) => run(parameter);
	}
}
