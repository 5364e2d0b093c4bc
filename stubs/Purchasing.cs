// Stand-in for Unity IAP (UnityEngine.Purchasing): no app store is reached. Initialize answers at
// once with the builder's products, whose price is not known; every purchase is declined, unless
// a test itself sets UnityPurchasing.Approve.
using System.Collections.Generic;

namespace UnityEngine.Purchasing {
	public interface IStoreListener {
		void OnInitialized (IStoreController controller, IExtensionProvider extensions);
		void OnInitializeFailed (InitializationFailureReason error);
		PurchaseProcessingResult ProcessPurchase (PurchaseEventArgs e);
		void OnPurchaseFailed (Product i, PurchaseFailureReason p);
	}

	public interface IStoreController {
		ProductCollection products { get; }
		void InitiatePurchase (Product product);
	}

	public interface IExtensionProvider {
	}

	public enum InitializationFailureReason { PurchasingUnavailable }
	public enum PurchaseProcessingResult { Complete, Pending }
	public enum PurchaseFailureReason { PaymentDeclined, UserCancelled }
	public enum ProductType { Consumable }

	public class ProductDefinition {
		public string id, storeSpecificId;
	}

	public class ProductMetadata {
		public string localizedPriceString = string.Empty;
	}

	public class Product {
		public ProductDefinition definition;
		public ProductMetadata metadata = new ProductMetadata ();
		public bool availableToPurchase = true;
	}

	public class ProductCollection {
		internal List<Product> all = new List<Product> ();

		public Product WithID (string id) {
			return all.Find (p => p.definition.id == id);
		}
	}

	public class PurchaseEventArgs {
		public Product purchasedProduct;
	}

	public class StandardPurchasingModule {
		public static StandardPurchasingModule Instance () {
			return new StandardPurchasingModule ();
		}
	}

	public class ConfigurationBuilder {
		internal ProductCollection products = new ProductCollection ();

		public static ConfigurationBuilder Instance (StandardPurchasingModule module) {
			return new ConfigurationBuilder ();
		}

		/// <summary>
		/// The type is dropped here; Unity IAP keeps it on the product's definition.
		/// </summary>
		public ConfigurationBuilder AddProduct (string id, ProductType type) {
			products.all.Add (new Product { definition = new ProductDefinition { id = id, storeSpecificId = id } });
			return this;
		}
	}

	public static class UnityPurchasing {
		/// <summary>Off: the store declines. Only a test's own call turns it on.</summary>
		public static bool Approve;

		public static void Initialize (IStoreListener listener, ConfigurationBuilder builder) {
			Store store = new Store { listener = listener, products = builder.products };
			listener.OnInitialized (store, store);
		}

		class Store : IStoreController, IExtensionProvider {
			public IStoreListener listener;
			public ProductCollection products { get; set; }

			public void InitiatePurchase (Product product) {
				if (Approve) {
					// The returned result is ignored, so Pending does not hold the purchase open
					// as in Unity IAP, where it stays pending until ConfirmPendingPurchase.
					listener.ProcessPurchase (new PurchaseEventArgs { purchasedProduct = product });
				} else {
					listener.OnPurchaseFailed (product, PurchaseFailureReason.PaymentDeclined);
				}
			}
		}
	}
}
