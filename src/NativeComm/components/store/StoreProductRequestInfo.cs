/*
 * Describes a product to query or restore: a type constant, an id and optional caller data.
 * Store.restore sends only TYPE_CONSUMABLE entries.
 */
namespace NativeComm.components.store {
  public class StoreProductRequestInfo {

    public const int TYPE_NON_CONSUMABLE = 1;
    public const int TYPE_CONSUMABLE = 2;
    public const int TYPE_SUBSCRIPTION = 3;

    public readonly int type;
    public readonly string productId;
    public readonly object userData; // custom object for using in purchase events

    public StoreProductRequestInfo(int type, string productId) {
      this.type = type;
      this.productId = productId;
    }

    public StoreProductRequestInfo(int type, string productId, object userData) : this(type, productId) {
      this.userData = userData;
    }
  }
}
