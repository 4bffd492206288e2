/*
 * Parses a store product from a native map, in which the id, price, title, description and type
 * are all required. userData is a writable slot for caller data.
 */
namespace NativeComm.components.store {
  using System.Collections.Generic;
  using Convert = System.Convert;
  public class StoreProduct {
    public readonly string productId;
    public readonly string price;
    public readonly string title;
    public readonly string desc;
    public readonly int type;
    public object userData;
    
    public StoreProduct(Dictionary<string, object> d) {
      productId = (string) d["i"];
      price = (string) d["p"];
      title = (string) d["t"];
      desc = (string) d["d"];
      object t = d["y"];
      if (t is long) { // might be int or long
        type = Convert.ToInt32((long) t);
      } else {
        type = (int) t;
      }  
    }
  }
}
