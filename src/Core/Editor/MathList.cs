using CSharpMath.Atom;

namespace Caldarix.Core.Editor;

/// <summary>The edited formula: a CSharpMath list whose ToString is its LaTeX.</summary>
public class MathList : CSharpMath.Atom.MathList
{
	/// <summary>Declared for listeners of the free-tier limit; the keyboard raises its own event of the same name.</summary>
	public event Action SymbolsCountRestrictionEvent;

	public override string ToString() => LaTeXParser.MathListToLaTeX(this, new()).ToString().TrimEnd();
}
