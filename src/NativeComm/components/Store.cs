/*
 * Sends store commands to the native side as numeric codes and handles the replies by code in
 * handleCommand. Requests that expect an answer register callbacks with addCallbacks and send the
 * returned request id, which the reply carries back to getCallback. Transaction updates and
 * out-of-store product events carry no request id; they go to the listeners set once by
 * initListener. Transaction updates are passed to onListener directly, so initListener needs to
 * have run first.
 */
namespace NativeComm.components {
  using StoreProduct = store.StoreProduct;
  using StoreProductRequestInfo = store.StoreProductRequestInfo;
  using StoreTransaction = store.StoreTransaction;
  using MarketInfo = NativeComm.util.MarketInfo;

  using System.Collections.Generic;

  public class Store : BaseComp {
    /// <summary>
    /// Outgoing command codes. Replies use the separate R_ codes, whose numbers overlap these.
    /// </summary>
    const int STORE_PAGE = 1;
    const int STORE_INIT = 2;
    const int STORE_FINISH_TR = 3;
    const int STORE_GET_PRODUCT = 4;
    const int STORE_PAY = 5;
    const int STORE_RESTORE = 6;
    const int STORE_AVAILABLE = 7;
    const int STORE_API_AVAILABLE = 8;
    const int STORE_GET_PRODUCTS = 9;
    const int STORE_PAY_OUT_PRODUCT = 10;

    /// <summary>
    /// Reply codes dispatched by handleCommand.
    /// </summary>
    const int R_TR_STATE = 2;
    const int R_STORE_GET_PRODUCT = 3;
    const int R_STORE_AVAILABLE = 4;
    const int R_STORE_API_AVAILABLE = 5;
    const int R_STORE_GET_PRODUCTS = 6;
    const int R_HAS_OUT_PRODUCT = 7;

    System.Action<StoreTransaction> onListener = null;
    System.Action<StoreProduct> onOutProductCB = null;

    public Store(int commId, NComm nComm) : base(commId, nComm) {}

    /// <summary>
    /// arg1 carries the open-app flag and arg2 the embedded-window flag, each as 1 or 0.
    /// </summary>
    public void openStorePage(MarketInfo info, bool openInEmbeddedWindow, bool openAppIfInstalled) { 
      Dictionary<string, object> st = new Dictionary<string, object>();
      info.export(st);
      send(STORE_PAGE, 0, openAppIfInstalled ? 1 : 0, openInEmbeddedWindow ? 1 : 0, st);
    }

    /// <summary>
    /// May be called only once; a second call throws. The out-of-store product callback may be
    /// null.
    /// </summary>
    public void initListener(System.Action<StoreTransaction> onl, System.Action<StoreProduct> onOutProductCB) {
      if (onListener != null) {
        throw new System.Exception("Store listener already initialized");
      }      
      onListener = onl;
      this.onOutProductCB = onOutProductCB;
      send(STORE_INIT);
    }

    public void finishTransaction(StoreTransaction tr) {
      Dictionary<string, object> st = new Dictionary<string, object>();
      st["i"] = tr.containerId;
      st["p"] = tr.productId;
      send(STORE_FINISH_TR, 0, 0, 0, st);
    }

    public void getProduct(StoreProductRequestInfo sp, System.Action<StoreProduct> onSuccess, System.Action onError) {
      Dictionary<string, object> st = new Dictionary<string, object>();
      st["p"] = sp.productId;
      int reqId = addCallbacks(onSuccess, onError);
      // The product type travels as arg1.
      send(STORE_GET_PRODUCT, reqId, sp.type, 0, st);
    }

    public void pay(StoreProduct product) {
      Dictionary<string, object> st = new Dictionary<string, object>();
      st["p"] = product.productId;
      send(STORE_PAY, 0, product.type, 0, st);
    }

    public void payOutProduct() {
      send(STORE_PAY_OUT_PRODUCT);
    }

    /// <summary>
    /// With no list, everything is restored. Otherwise only consumable ids are sent under "l", and
    /// an empty list is still sent if none of them is consumable.
    /// </summary>
    public void restore(StoreProductRequestInfo[] consumableProducts) {
      if (consumableProducts == null || consumableProducts.Length == 0) {
        send(STORE_RESTORE);
        return;
      }
      Dictionary<string, object> d = new Dictionary<string, object>();
      List<object> mProducts = new List<object>();
      d["l"] = mProducts;
      foreach (StoreProductRequestInfo p in consumableProducts) {
        if (p.type == StoreProductRequestInfo.TYPE_CONSUMABLE) {
          mProducts.Add(p.productId);
        }
      } 
      send(STORE_RESTORE, 0, d);
    }

    public void getStoreAvailability(System.Action<bool> av) {
      int reqId = addCallbacks(av);
      send(STORE_AVAILABLE, reqId);
    }

    public void getAPIAvailability(System.Action<bool> av) {
      int reqId = addCallbacks(av);
      send(STORE_API_AVAILABLE, reqId);
    }

    /// <summary>
    /// Each product is sent as a map with its id under "i" and its type under "t", inside list "l".
    /// </summary>
    public void getProducts(StoreProductRequestInfo[] sp, System.Action<List<StoreProduct>> onSuccess, System.Action onError) {
      Dictionary<string, object> st = new Dictionary<string, object>();
      List<object> pArray = new List<object>();
      st["l"] = pArray;
      foreach (StoreProductRequestInfo p in sp) {
        Dictionary<string, object> n = new Dictionary<string, object>();
        n["i"] = p.productId;
        n["t"] = p.type;
        pArray.Add(n);
      }  
      int reqId = addCallbacks(onSuccess, onError);
      send(STORE_GET_PRODUCTS, reqId, 0, 0, st);
    }


    /// <summary>
    /// Unknown codes are ignored. An arg1 of 1 means success or true.
    /// </summary>
    public override void handleCommand(int command, int reqId, int arg1, int arg2, Dictionary<string, object> data) {
      switch (command) {
        case R_TR_STATE:
          onUpdatedTransactionsState(data);
          break;
        case R_STORE_GET_PRODUCT:
          onGetProduct(reqId, arg1, data);
          break;
        case R_STORE_AVAILABLE:
          onStoreAvailable(arg1 == 1, reqId);
          break;
        case R_STORE_API_AVAILABLE:
          System.Action<bool> onApiSuccess = getCallback<System.Action<bool>>(reqId, CB_SUCCESS);
          onApiSuccess(arg1 == 1);
          break;
        case R_STORE_GET_PRODUCTS:
          onGetProducts(reqId, arg1 == 1, data);
          break;
        case R_HAS_OUT_PRODUCT:
          onOutProduct(data);
          break;
      }
    }

    /// <summary>
    /// Each entry of list "a" becomes a transaction passed to the listener, in list order.
    /// </summary>
    void onUpdatedTransactionsState(Dictionary<string, object> data) {
      List<object> transactions = (List<object>) data["a"];
      foreach (object d in transactions) {
        StoreTransaction tr = new StoreTransaction((Dictionary<string, object>) d);
        onListener(tr);
      }
    }

    /// <summary>
    /// A status of 1 means data holds the product; any other value calls the error callback.
    /// </summary>
    void onGetProduct(int reqId, int status, Dictionary<string, object> data) {
      if (status == 1) { // Read data
        System.Action<StoreProduct> onSuccess = getCallback<System.Action<StoreProduct>>(reqId, CB_SUCCESS);
        onSuccess(new StoreProduct(data));
      } else { // Error
        System.Action onError = getCallback<System.Action>(reqId, CB_ERROR);
        onError();
      }
    }

    void onGetProducts(int reqId, bool state, Dictionary<string, object> data) {
      if (state) {
        List<object> l = (List<object>) data["l"];
        List<StoreProduct> products = new List<StoreProduct>(l.Count);
        foreach (Dictionary<string, object> p in l) {
          StoreProduct sp = new StoreProduct(p);
          products.Add(sp);
        }
        System.Action<List<StoreProduct>> onSuccess = getCallback<System.Action<List<StoreProduct>>>(reqId, CB_SUCCESS);
	  	  onSuccess(products);
      } else {
        System.Action onError = getCallback<System.Action>(reqId, CB_ERROR);
        onError();
	    }
    }

    void onStoreAvailable(bool state, int reqId) {
      System.Action<bool> availability = getCallback<System.Action<bool>>(reqId, CB_SUCCESS);
      availability(state);
    }

    /// <summary>
    /// Out-of-store product events are dropped when no callback was given.
    /// </summary>
    void onOutProduct(Dictionary<string, object> data) {
      if (onOutProductCB != null) {
        onOutProductCB(new StoreProduct(data));
      }
    }
  }
}
