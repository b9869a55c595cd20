/*
 * Async library contract: initialize, save a titled LaTeX formula with image bytes, and fetch
 * LibraryEntity rows.
 */
using Caldarix.MathEditor.Entities;

namespace Caldarix.MathEditor.Contracts
{
    public interface ILibraryService
    {
        Task<bool> InitializeAsync();
        Task<bool> SaveToLibraryAsync(string title, string latex, byte[] image);
        Task<IList<LibraryEntity>> GetAll();
    }
}
