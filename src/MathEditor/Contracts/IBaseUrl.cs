/*
 * Abstraction returning a base URL string from a single Get call.
 */
namespace Caldarix.MathEditor.Contracts
{
    public interface IBaseUrl
    {
        string Get();
    }
}
