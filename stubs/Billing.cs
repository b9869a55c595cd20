// Stands in for Plugin.InAppBilling (not served here): the store's catalogue comes from store.json; purchases answer unpaid
// unless a test approves one (StandInStore.ApproveNextPurchase).
using System.Text.Json;
using Caldarix.Stubs;

namespace Plugin.InAppBilling
{
	public enum ItemType { InAppPurchase, InAppPurchaseConsumable, Subscription }

	public enum PurchaseState { Purchased, Canceled, Refunded, Purchasing, Failed, Restored, Deferred, PaymentPending, PendingCompletion, Unspecified }

	public class InAppBillingProduct
	{
		public string ProductId { get; set; }
		public ItemType ItemType { get; set; }
		public string Name { get; set; }
		public string Description { get; set; }
		public string LocalizedPrice { get; set; }
		public string CurrencyCode { get; set; }
		public long MicrosPrice { get; set; }
	}

	public class InAppBillingPurchase
	{
		public string Id { get; set; }
		public string ProductId { get; set; }
		public ItemType ItemType { get; set; }
		public string PurchaseToken { get; set; }
		public PurchaseState State { get; set; }
		public DateTime TransactionDateUtc { get; set; }
		public bool IsAcknowledged { get; set; }
	}

	public interface IInAppBilling
	{
		Task<bool> ConnectAsync(bool enablePendingPurchases = true);
		Task DisconnectAsync();
		Task<IEnumerable<InAppBillingProduct>> GetProductInfoAsync(ItemType itemType, params string[] productIds);
		Task<IEnumerable<InAppBillingPurchase>> GetPurchasesAsync(ItemType itemType, CancellationToken cancellationToken = default);
		Task<InAppBillingPurchase> PurchaseAsync(string productId, ItemType itemType, string obfuscatedAccountId = null, string obfuscatedProfileId = null, string subOfferToken = null, CancellationToken cancellationToken = default);
		Task<IEnumerable<(string Id, bool Success)>> FinalizePurchaseAsync(string[] transactionIdentifier, CancellationToken cancellationToken = default);
	}

	public static class CrossInAppBilling
	{
		/// <summary>
		/// IsSupported is fixed at true here, whereas the plugin answers according to the platform
		/// it runs on.
		/// </summary>
		public static bool IsSupported => true;
		public static IInAppBilling Current => StandInStore.Billing;
	}
}

namespace Caldarix.Stubs
{
	using Plugin.InAppBilling;

	/// <summary>The stand-in store behind CrossInAppBilling.</summary>
	public static class StandInStore
	{
		internal static readonly IInAppBilling Billing = new Store();
		/// <summary>
		/// Purchases live only in this process's memory, so a new run owns nothing, unlike a store
		/// account, which keeps its purchases.
		/// </summary>
		static readonly List<InAppBillingPurchase> purchases = [];
		static int approvals;

		/// <summary>For tests only: the next PurchaseAsync goes through (the store takes payment). Nothing else makes a purchase succeed.</summary>
		public static void ApproveNextPurchase() => Interlocked.Increment(ref approvals);

		static IReadOnlyList<InAppBillingProduct> Catalogue()
		{
			var file = Path.Combine(Path.GetDirectoryName(typeof(StandInStore).Assembly.Location)!, "store.json");
			using var doc = JsonDocument.Parse(File.ReadAllText(file));
			return doc.RootElement.GetProperty("products").Deserialize<List<InAppBillingProduct>>(new JsonSerializerOptions(JsonSerializerDefaults.Web)
			{
				Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
			});
		}

		sealed class Store : IInAppBilling
		{
			// The store connection answers later, as a real billing client's does.
			public async Task<bool> ConnectAsync(bool enablePendingPurchases = true)
			{
				// The enablePendingPurchases flag is ignored and the answer is always true; the
				// plugin reports whether the billing client actually connected.
				await Task.Yield();
				return true;
			}
			public Task DisconnectAsync() => Task.CompletedTask;

			public Task<IEnumerable<InAppBillingProduct>> GetProductInfoAsync(ItemType itemType, params string[] productIds) =>
				Task.FromResult<IEnumerable<InAppBillingProduct>>(Catalogue().Where(p => p.ItemType == itemType && productIds.Contains(p.ProductId)).ToList());

			public Task<IEnumerable<InAppBillingPurchase>> GetPurchasesAsync(ItemType itemType, CancellationToken cancellationToken = default)
			{
				lock (purchases) return Task.FromResult<IEnumerable<InAppBillingPurchase>>(purchases.Where(p => p.ItemType == itemType).ToList());
			}

			// Unpaid: the buyer does not complete the payment, so there is no purchase (null).
			public Task<InAppBillingPurchase> PurchaseAsync(string productId, ItemType itemType, string obfuscatedAccountId = null, string obfuscatedProfileId = null, string subOfferToken = null, CancellationToken cancellationToken = default)
			{
				if (!Catalogue().Any(p => p.ProductId == productId && p.ItemType == itemType))
					throw new ArgumentException("Unknown product " + productId);
				// Exchange clears all stored approvals at once, so several ApproveNextPurchase
				// calls still let only one purchase through.
				if (Interlocked.Exchange(ref approvals, 0) == 0)
					return Task.FromResult<InAppBillingPurchase>(null);
				var purchase = new InAppBillingPurchase
				{
					Id = "GPA." + Guid.NewGuid().ToString("N")[..16], ProductId = productId, ItemType = itemType,
					PurchaseToken = Guid.NewGuid().ToString("N"), State = PurchaseState.Purchased, TransactionDateUtc = DateTime.UtcNow,
				};
				lock (purchases) purchases.Add(purchase);
				return Task.FromResult(purchase);
			}

			public Task<IEnumerable<(string Id, bool Success)>> FinalizePurchaseAsync(string[] transactionIdentifier, CancellationToken cancellationToken = default)
			{
				lock (purchases)
					return Task.FromResult<IEnumerable<(string, bool)>>(transactionIdentifier.Select(token =>
					{
						var p = purchases.FirstOrDefault(p => p.PurchaseToken == token);
						if (p is not null) p.IsAcknowledged = true;
						return (token, p is not null);
					}).ToList());
			}
		}
	}
}
