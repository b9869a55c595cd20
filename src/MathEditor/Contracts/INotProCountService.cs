/*
 * Async contract that initializes, then reports whether a menu action's usage limit is exceeded.
 */
using Caldarix.Core.Editor;

namespace Caldarix.MathEditor.Contracts
{
    public interface INotProCountService
    {
        Task<bool> InitializeAsync();
        Task<bool> IsLimitExceededAsync(MenuItemsActionType actionType);
    }
}
