/*
 * Supplies a default painter and converts between LaTeX strings and a source type both ways.
 */
namespace Caldarix.MAUI
{
    public interface IPainterAndSourceSupplier<TPainter, TSource>
    {
        TPainter Default { get; }

        TSource SourceFromLaTeX(string latex);

        string LaTeXFromSource(TSource source);

        string DefaultLaTeX(TPainter painter);

    }
}
