/*
 * Async contract with an initialization step and a method recording key–data string pairs.
 */
namespace Caldarix.MathEditor.Contracts
{
    public interface IExceptionLoggingService
    {
        Task<bool> InitializeAsync();
        Task AddLogging(string key, string data);
    }
}
