/*
 * Subscription contract: settable IsPro and IsChecking flags, a downloads directory, read-only
 * price and currency, and async purchase and status-check calls.
 */
namespace Caldarix.MathEditor.Contracts
{
    public interface ISubscriptionService
    {
        public bool IsPro { get; set; }
        public bool IsChecking { get; set; }
        public string DownloadsDirectory { set; get; }
        string Price { get; }
        string Currency { get; }
        Task<bool> MakePurchase();
        public Task<bool> CheckSubscriptionStatus();
    }
}
