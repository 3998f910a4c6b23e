// Stand-in for the in-app purchasing plug-in (no store here): products are listed, every purchase is declined.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Purchasing
{
	public interface IPurchasingModule { }

	public abstract class AbstractPurchasingModule : IPurchasingModule { }

	public enum FakeStoreUIMode { StandardUser }

	public class StandardPurchasingModule : AbstractPurchasingModule
	{
		public static StandardPurchasingModule Instance() => new StandardPurchasingModule();
		public FakeStoreUIMode useFakeStoreUIMode { get; set; }
	}

	public class GooglePlay { public const string Name = "GooglePlay"; }

	public class AppleAppStore { public const string Name = "AppleAppStore"; }

	public class IDs : IEnumerable<KeyValuePair<string, string>>
	{
		readonly Dictionary<string, string> ids = new Dictionary<string, string>();

		public void Add(string id, params string[] stores)
		{
			foreach (string store in stores)
				ids[store] = id;
		}

		public IEnumerator<KeyValuePair<string, string>> GetEnumerator() => ids.GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}

	public enum ProductType { Consumable }

	public class ConfigurationBuilder
	{
		internal readonly List<Product> products = new List<Product>();

		public static ConfigurationBuilder Instance(IPurchasingModule first, params IPurchasingModule[] rest) => new ConfigurationBuilder();

		public ConfigurationBuilder AddProduct(string id, ProductType type, IDs storeIDs)
		{
			string storeId = storeIDs.Where(p => p.Key == GooglePlay.Name).Select(p => p.Value).FirstOrDefault() ?? id;
			products.Add(new Product(new ProductDefinition(id, storeId), new ProductMetadata(id)));
			return this;
		}
	}

	public class ProductDefinition
	{
		internal ProductDefinition(string id, string storeSpecificId) { this.id = id; this.storeSpecificId = storeSpecificId; }
		public string id { get; }
		public string storeSpecificId { get; }
	}

	// No store answers here, so there is no real price: 0, no currency, "n/a".
	public class ProductMetadata
	{
		internal ProductMetadata(string title) { localizedTitle = title; }
		public decimal localizedPrice { get; }
		public string isoCurrencyCode { get; } = string.Empty;
		public string localizedDescription { get; } = string.Empty;
		public string localizedPriceString { get; } = "n/a";
		public string localizedTitle { get; }
	}

	public class Product
	{
		internal Product(ProductDefinition definition, ProductMetadata metadata) { this.definition = definition; this.metadata = metadata; }
		public ProductDefinition definition { get; }
		public ProductMetadata metadata { get; }
		public bool availableToPurchase => true;
		public string receipt => null;
		public string transactionID => null;
	}

	public class ProductCollection
	{
		internal ProductCollection(Product[] all) { this.all = all; }
		public Product[] all { get; }
		public Product WithID(string id) => all.FirstOrDefault(p => p.definition.id == id);
	}

	public class PurchaseEventArgs
	{
		public Product purchasedProduct { get; }
	}

	public enum PurchaseFailureReason { PaymentDeclined }

	public enum PurchaseProcessingResult { Pending }

	public enum InitializationFailureReason { PurchasingUnavailable, NoProductsAvailable, AppNotKnown }

	public interface IStoreExtension { }

	public interface IAppleExtensions : IStoreExtension
	{
		void RegisterPurchaseDeferredListener(Action<Product> callback);
	}

	public interface IExtensionProvider
	{
		T GetExtension<T>() where T : IStoreExtension;
	}

	public interface IStoreController
	{
		ProductCollection products { get; }
		void InitiatePurchase(Product product);
		void ConfirmPendingPurchase(Product product);
	}

	public interface IStoreListener
	{
		void OnInitializeFailed(InitializationFailureReason error);
		PurchaseProcessingResult ProcessPurchase(PurchaseEventArgs e);
		void OnPurchaseFailed(Product i, PurchaseFailureReason p);
		void OnInitialized(IStoreController controller, IExtensionProvider extensions);
	}

	public abstract class UnityPurchasing
	{
		public static void Initialize(IStoreListener listener, ConfigurationBuilder builder)
		{
			var store = new Store(listener, new ProductCollection(builder.products.ToArray()));
			EngineLoop.Post(() => listener.OnInitialized(store, store));
		}

		class Store : IStoreController, IExtensionProvider, IAppleExtensions
		{
			readonly IStoreListener listener;

			public Store(IStoreListener listener, ProductCollection products) { this.listener = listener; this.products = products; }

			public ProductCollection products { get; }

			public void InitiatePurchase(Product product) => EngineLoop.Post(() => listener.OnPurchaseFailed(product, PurchaseFailureReason.PaymentDeclined));

			public void ConfirmPendingPurchase(Product product) { }

			public T GetExtension<T>() where T : IStoreExtension => this is T t ? t : default;

			public void RegisterPurchaseDeferredListener(Action<Product> callback) { }
		}
	}
}
