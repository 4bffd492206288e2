/*
 * Parses a transaction update, reading its state through BaseComp.getIntKey.
 */
namespace NativeComm.components.store {
  using System.Collections.Generic;
  public class StoreTransaction {
    public const int STATE_OK = 1;
    public const int STATE_ERROR = 2;
    public const int STATE_RESTORED = 3;

    public readonly string productId; // may be null when STATE_ERROR
    public readonly int state;
    public readonly string containerId;

    public StoreTransaction(Dictionary<string, object> data) {
      state = BaseComp.getIntKey(data, "s");
      // Error transactions may lack product and container ids. Every other state requires both,
      // and a missing key throws KeyNotFoundException.
      if (state == STATE_ERROR) {
        if (data.ContainsKey("i")) {
          productId = (string) data["i"];  
        }
        if (data.ContainsKey("c")) {
          containerId = (string) data["c"];
        }
      } else {
        productId = (string) data["i"];
        containerId = (string) data["c"];
      }
    }    
  }
}
