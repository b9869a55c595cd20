/*
 * Checks the core math keyboard's editing rules without a device. Press turns a compact key string
 * into KeyPress calls on one MathKeyboard and returns it, so a test can keep pressing on the same
 * instance. Draw paints the formula onto an offscreen SkiaSharp surface, which gives its Measure
 * rectangle canvas coordinates. The selection and touch tests call Draw first, then aim points at
 * fractions of that rectangle. Each test builds its own keyboard.
 */
using System.Drawing;
using Caldarix.Core.Editor.Keyboards;
using Caldarix.Core.Rendering;
using Caldarix.Core.SkiaSharp;
using SkiaSharp;
using Xunit;
using PointF = System.Drawing.PointF;

namespace Caldarix.Tests;

// Run alone: the app loading its math font changes CSharpMath's global typefaces while others typeset.
[CollectionDefinition("Core", DisableParallelization = true)]
public sealed class CoreCollection;

/// <summary>The editing rules of Caldarix.Core's MathKeyboard, with no device.</summary>
[Collection("Core")]
public class EditingTests
{
	// Keys: a character is typed; < > are Left/Right, # Backspace, $ Return, {Name} a named input.
	static MathKeyboard Press(string keys, MathKeyboard kb = null)
	{
		// Font size 48 is shared with Draw's painter, so measured positions match what the painter
		// draws.
		kb ??= new MathKeyboard(48f);
		// For "{Fraction}a", i=0 takes keys[1..9] = "Fraction", and the assignment leaves i=9 on
		// the '}'. The loop's i++ then moves to 'a' at index 10. Any other character is cast by
		// its code to the input enum.
		for (int i = 0; i < keys.Length; i++)
			kb.KeyPress(keys[i] switch
			{
				'<' => MathKeyboardInput.MathKeyboardCursorLeftCommand,
				'>' => MathKeyboardInput.MathKeyboardCursorRightCommand,
				'#' => MathKeyboardInput.MathKeyboardBackspaceCommand,
				'$' => MathKeyboardInput.MathKeyboardReturn,
				'{' => Enum.Parse<MathKeyboardInput>(keys[(i + 1)..(i = keys.IndexOf('}', i))]),
				var c => (MathKeyboardInput)c,
			}, InsertKeyGestures.Default, false);
		return kb;
	}

	// Draws the formula as the editor does, which places it; returns where it was drawn (canvas pixels).
	static RectangleF Draw(MathKeyboard kb)
	{
		// 800×400 pixels is large enough for these short formulas at size 48 with a 30-pixel
		// inset.
		using var surface = SKSurface.Create(new SKImageInfo(800, 400));
		new MathPainter(48f, AntiAlias.Text).DrawDisplay(kb.Display, surface.Canvas, Core.Rendering.Enumerations.TextAlignment.BottomLeft, new Core.Rendering.Structures.Thickness(30));
		// Measure is only meaningful after the DrawDisplay call above. That is why every
		// point-based test draws before touching or selecting.
		return kb.Measure;
	}

	// The marker z shows where the caret went.
	[Theory]
	[InlineData("x^2>+1", "x^2+1")]
	[InlineData("x_1<z", "x_{z1}")]
	[InlineData("a<<z>>y", "zay")]
	[InlineData("1{Fraction}a>b>=c<<<z", @"1\frac{a}{bz}=c")]
	[InlineData("{Fraction}a>b<<z", @"\frac{az}{b}")]
	[InlineData("x{SquareRoot}2<<z", @"xz\sqrt{2}")]
	[InlineData("{NthRoot}3>8<<z", @"\sqrt[3z]{8}")]
	[InlineData("{RoundBrackets}a>z", @"\left( a\right) z")]
	[InlineData("{IntegralWithLimits}0>1>x<<<z", @"\int _0^{z1}x")]
	[InlineData("{Matrix}a>b>c>d<<<z", @"\left( \begin{matrix}a&b\\ zc&d\end{matrix}\right)")]
	[InlineData("{Fraction}a$z", @"\frac{a}{\square }z")]
	[InlineData("ab{MathKeyboardHomeCommand}z", "zab")]
	public void CaretMovesIntoAndOutOfEachNestedKind(string keys, string latex) => Assert.Equal(latex, Press(keys).LaTeX);

	/// <summary>
	/// Backspace deletes the atom before the caret. An empty superscript or an empty fraction is
	/// removed whole, and so is a fraction deleted from right after it ("{Fraction}#"). Backspace
	/// at the start of a non-empty superscript or an empty denominator leaves the structure, with
	/// \square shown in the empty place.
	/// </summary>
	[Theory]
	[InlineData("ab#", "a")]
	[InlineData("a<#", "a")]
	[InlineData("ab##c", "c")]
	[InlineData("x^#", "x")]
	[InlineData("x^2<#", "x^2")]
	[InlineData("{Fraction}#", "")]
	[InlineData("{Fraction}a>#", @"\frac{a}{\square }")]
	public void BackspaceRules(string keys, string latex) => Assert.Equal(latex, Press(keys).LaTeX);

	[Fact]
	public void SelectionIsDeletedReplacedOrLeft()
	{
		// Selects the first atoms characters of keys. It assumes every typed character takes an
		// equal share of the drawn width. For "abcd" and 2, the start point is at Left + Width/8
		// (the middle of 'a') and the end is at Left + Width/2, the boundary after 'b'.
		MathKeyboard Select(string keys, int atoms)
		{
			var kb = Press(keys);
			var box = Draw(kb);
			kb.SelectionMode = true;
			kb.ConsiderSelectionPoint(new PointF(box.Left + box.Width / keys.Length / 2, box.Top + box.Height / 2));
			if (atoms > 1) kb.SetSelectionEndIndex(new PointF(box.Left + box.Width * atoms / keys.Length, -(box.Top + box.Height / 2)));
			return kb;
		}
		// With "ab" selected: Backspace deletes it, a typed key replaces it, Right collapses the
		// caret to its end, and Left collapses it to its start.
		Assert.Equal("cd", Press("#", Select("abcd", 2)).LaTeX);
		Assert.Equal("zcd", Press("z", Select("abcd", 2)).LaTeX);
		Assert.Equal("abzcd", Press(">z", Select("abcd", 2)).LaTeX);
		Assert.Equal("zabcd", Press("<z", Select("abcd", 2)).LaTeX);
	}

	/// <summary>
	/// One shared keyboard carries state from step to step. The events counter counts each refused
	/// input, not each refused key string.
	/// </summary>
	[Fact]
	public void FreeLimitRefusesEachInputPastTwentySymbols()
	{
		var kb = new MathKeyboard(48f);
		int events = 0;
		kb.SymbolsCountRestrictionEvent += () => events++;
		Press("1234567890123456789", kb);
		Assert.Equal(0, events);
		Press("abc", kb);
		// 19 digits plus 'a' reach the 20-symbol limit, so 'b' and 'c' are each refused, giving 2
		// events.
		Assert.Equal(("1234567890123456789a", 2), (kb.LaTeX, events));
		Press("{Fraction}", kb);
		Assert.Equal(("1234567890123456789a", 3), (kb.LaTeX, events));
		// Backspace drops 'a' back to 19 symbols, and \pi counts as one symbol, so it fits without
		// an event.
		Press("#{Pi}", kb); // 19 + \pi = 20
		Assert.Equal((@"1234567890123456789\pi", 3), (kb.LaTeX, events));
		var box = Draw(kb);
		kb.SelectionMode = true;
		kb.ConsiderSelectionPoint(new PointF(box.Left + 5, box.Top + box.Height / 2));
		// The point 5 pixels in from the left selects the '1'; 'y' replaces it and the count stays
		// at 20.
		Press("y", kb); // replacing a selected symbol stays within the limit
		Assert.Equal((@"y234567890123456789\pi", 3), (kb.LaTeX, events));
		kb.IsMaxSymbolsRestricted = false;
		Press("zz", kb);
		// With the restriction turned off, both 'z's go in after 'y', where the caret was left,
		// and no event is raised.
		Assert.Equal((@"yzz234567890123456789\pi", 3), (kb.LaTeX, events));
	}

	/// <summary>
	/// MatrixRows and MatrixCols set before inserting decide the matrix's shape. '&gt;' walks cells
	/// row by row, then leaves the matrix after the last cell, as the 3×1 case shows with the
	/// trailing z.
	/// </summary>
	[Fact]
	public void MatrixHasTheKeyboardsRowsAndColumns()
	{
		var kb = new MathKeyboard(48f) { MatrixRows = 2, MatrixCols = 3 };
		Assert.Equal(@"\left( \begin{matrix}a&b&c\\ d&e&f\end{matrix}\right)", Press("{Matrix}a>b>c>d>e>f", kb).LaTeX);
		kb = new MathKeyboard(48f) { MatrixRows = 3, MatrixCols = 1 };
		Assert.Equal(@"\left( \begin{matrix}a\\ b\\ c\end{matrix}\right) z", Press("{Matrix}a>b>c>z", kb).LaTeX);
	}

	[Fact]
	public void LatexInputInsertsAtTheCaretOrAlerts()
	{
		var alerts = new List<(string, string)>();
		var kb = new MathKeyboard(48f);
		// Each alert records its title and cancel text; the delegate answers true at once.
		kb.SetAlertDelegates((title, message, accept, cancel) => { alerts.Add((title, cancel)); return Task.FromResult(true); }, null, null);
		Press("{Fraction}a>b<", kb);
		kb.LatexInsertText = @"\frac{1";
		// The caret sits before 'b' in the denominator. The unbalanced "\frac{1" is rejected with
		// one Error/Close alert and the formula is left unchanged.
		kb.InsertKeyCommand.Execute("Latex");
		Assert.Equal(@"\frac{a}{b}", kb.LaTeX);
		Assert.Equal([("Error", "Close")], alerts);
		kb.LatexInsertText = @"\sqrt{2}";
		kb.InsertKeyCommand.Execute("Latex");
		// Press("") presses nothing and only returns kb. The valid LaTeX lands at the caret, ahead
		// of 'b'.
		Assert.Equal(@"\frac{a}{\sqrt{2}b}", Press("", kb).LaTeX);
		Assert.Single(alerts);
	}

	/// <summary>
	/// Points are given as fractions of the drawn box. A point outside the box to the left or right
	/// snaps to the formula's start or end, and inside the fraction the vertical fraction chooses
	/// numerator or denominator.
	/// </summary>
	[Fact]
	public void TouchPutsTheCaretAtTheNearestPlace()
	{
		string TypeAt(float fx, float fy)
		{
			var kb = Press("1{Fraction}a>b");
			var box = Draw(kb);
			kb.MoveCaretToPoint(new PointF(box.Left + box.Width * fx, box.Top + box.Height * fy));
			return Press("z", kb).LaTeX;
		}
		Assert.Equal(@"z1\frac{a}{b}", TypeAt(-0.1f, 0.5f));
		Assert.Equal(@"1\frac{az}{b}", TypeAt(0.9f, 0.1f));
		Assert.Equal(@"1\frac{a}{bz}", TypeAt(0.9f, 0.95f));
		Assert.Equal(@"1\frac{a}{b}z", TypeAt(1.2f, 0.5f));
	}
}
