/*
 * Abstraction reporting synchronously, as a bool, whether file permission holds.
 */
namespace Caldarix.MathEditor.Contracts
{
    public interface ICheckFilePermission
    {
        bool CheckPermission();
    }
}
