/*
 * Holds a user's id, name, photo bytes and photo URL, taken either from a native map or from
 * explicit values.
 */
namespace NativeComm.components.gamelib {
  using System.Collections.Generic;
  using Convert = System.Convert;

  public class UserInfo {
    public readonly string id;
    public readonly string name;
    public readonly byte[] photo;
    public readonly string photoUrl;

    public UserInfo(Dictionary<string, object> data) {
      id = (string) data["i"];
      // The name is null when the key is absent.
      name = data.ContainsKey("n") ? (string) data["n"] : null;
      object pVal;
      // The photo may arrive as a Base64 string, which is decoded, or as raw bytes; any other type
      // leaves it null.
      if (data.TryGetValue("p", out pVal) && pVal != null) {  // Might have been sent a null value
        if (pVal is string) {
          photo = Convert.FromBase64String((string) pVal);    
        } else if (pVal is byte[]) {
          photo = (byte[]) pVal;
        }
      }
      object uVal;
      if (data.TryGetValue("u", out uVal)) {
        photoUrl = (string) uVal;
      }
    }

    public UserInfo(string id, string name, string photoUrl) {
      this.id = id;
      this.name = name;
      this.photoUrl = photoUrl;
    }

    public override string ToString() {
      return "UserInfo, id: " + id + ", name: " + name;
    }
  }
}
