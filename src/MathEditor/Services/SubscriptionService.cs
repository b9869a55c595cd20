/*
 * Wraps Plugin.InAppBilling for one monthly subscription product. MakePurchase runs the store
 * purchase flow; CheckSubscriptionStatus reads the product price and the current purchase state.
 * Both set IsPro, the flag other code can read to learn the pro status. Each method opens its own
 * billing connection, and MakePurchase disconnects in its finally block.
 */
using Caldarix.MathEditor.Contracts;
using Plugin.InAppBilling;

namespace Caldarix.MathEditor.Services;

public class SubscriptionService : ISubscriptionService
{
    public bool IsPro { get; set; } = false;
    public bool IsChecking { get; set; } = false;
    public string DownloadsDirectory { get; set; }
    public string Price { get; private set; }
    public string Currency { get; private set; }

    /// <summary>
    /// Returns true only when the store reports Purchased and finalizing succeeds; unsupported
    /// billing, a failed connection, a null purchase or any other state returns false. Exceptions
    /// from connecting or purchasing propagate to the caller after the disconnect.
    /// </summary>
    public async Task<bool> MakePurchase()
    {
        if (!CrossInAppBilling.IsSupported)
            return false;

        var billing = CrossInAppBilling.Current;
        try
        {
            var connected = await billing.ConnectAsync();
            if (!connected)
            {
                //Couldn't connect to billing, could be offline, alert user
                return false;
            }

            //try to purchase item
            var purchase = await billing.PurchaseAsync("com.dalralor.caldarix.monthly", ItemType.Subscription);

            //possibility that a null came through.
            if (purchase == null)
            {
                //did not purchase
                return false;
            }
            else if (purchase.State == PurchaseState.Purchased)
            {
                // The purchase token identifies which purchase FinalizePurchaseAsync completes.
                var productIds = new[]
              {
                    purchase.PurchaseToken
                };

                try
                {
                    await CrossInAppBilling.Current.FinalizePurchaseAsync(productIds, CancellationToken.None);
                    // IsPro is set only after finalizing succeeds; if finalizing throws, the
                    // exception is swallowed and execution falls through to return false.
                    this.IsPro = true;
                    return true;
                }
                catch (Exception ex)
                {
                    
                }
            }
            return false;
        }
        finally
        {
            // Runs on every exit path, including the early returns and propagated exceptions.
            await billing.DisconnectAsync();
        }
    }
    /// <summary>
    /// Only a first subscription purchase in the Purchased state yields true; every other outcome,
    /// including exceptions, sets IsPro to false.
    /// </summary>
    public async Task<bool> CheckSubscriptionStatus()
    {
        var billing = CrossInAppBilling.Current;

        try
        {
            var productIds = new[]
            {
                "com.dalralor.caldarix.monthly",
            };

            var connected = await billing.ConnectAsync();

            if (!connected)
            {
                IsPro = false;

                return false;
            }

            var products = await billing.GetProductInfoAsync(ItemType.Subscription, productIds);

            // Each product overwrites Price and Currency, so the last product returned wins; with
            // one id requested, that product's values are kept.
            foreach (var item in products)
            {
                this.Price = item.LocalizedPrice;
                this.Currency = item.CurrencyCode;
            }

            // Only the first returned subscription purchase is examined.
            var purchase = (await CrossInAppBilling.Current.GetPurchasesAsync(ItemType.Subscription)).FirstOrDefault();

            if (purchase != null)
            {
                if (purchase.State == PurchaseState.Purchased)
                {
                    IsPro = true;
                    return true;
                }
                else if (purchase.State == PurchaseState.Restored)
                {
                    IsPro = false;
                    return false;
                }
                else if (purchase.State == PurchaseState.Deferred)
                {
                    IsPro = false;
                    return false;
                }
                else if (purchase.State == PurchaseState.Failed)
                {
                    IsPro = false;
                    return false;
                }
                else if (purchase.State == PurchaseState.PendingCompletion)
                {
                    IsPro = false;
                    return false;
                }
                else if (purchase.State == PurchaseState.Unspecified)
                {
                    IsPro = false;
                    return false;
                }
            }
        }
        catch (Exception ex)
        {
            IsPro = false;

            return false;
        }


        // Reached when there is no purchase, or its state matches none of the branches above.
        IsPro = false;

        return false;
    }
}
