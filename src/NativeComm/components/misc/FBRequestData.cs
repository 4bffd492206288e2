/*
 * Parses a Facebook request into its id, optional data, sender name, sender id and optional
 * picture URL. The keys "i", "n" and "fi" are read directly and must be present.
 */
namespace NativeComm.components.misc {
  using System.Collections.Generic;

  public class FBRequestData {
    public readonly string reqId;
    public readonly string data; // Optional
    public readonly string fromName;
    public readonly string fromId;
    public readonly string fromPicUrl;

    public FBRequestData(Dictionary<string, object> d) {
      reqId = (string) d["i"];
      if (d.ContainsKey("d")) {
        data = (string) d["d"];
      }

      fromName = (string) d["n"];
      fromId = (string) d["fi"];
      if (d.ContainsKey("p")) {
        fromPicUrl = (string) d["p"];
      }
    }
  }
}
