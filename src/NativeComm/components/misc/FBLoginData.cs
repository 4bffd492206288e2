/*
 * Holds a Facebook login result. isLoginOK, isLoginFail and hasLoginError classify it by whether
 * userId and error are set.
 */
namespace NativeComm.components.misc {
  using System.Collections.Generic;

  public class FBLoginData {
    public readonly string appId;
    public readonly string userId;
    public readonly string userName;
    public readonly string userPhoto;
    public readonly string  error;
    private List<string>  permissions;
	  public readonly string token;
	  public readonly bool isDiverted;

    /// <summary>
    /// On success, the keys "a", "u", "p" and "t" are read directly and must be present. On
    /// failure, only the error under "e" is read, if the map has it.
    /// </summary>
    public FBLoginData(bool status, Dictionary<string, object> data) {    
      if(status){
        appId = (string) data["a"];
        userId = (string) data["u"];

        List<object> ps = (List<object>) data["p"];
        permissions = new List<string>(ps.Count);
        foreach (object o in ps){
          permissions.Add((string)o);
        }

        token = (string) data["t"];

        // The presence of "d" alone marks the login as diverted.
        isDiverted = data.ContainsKey("d");

        userName = data.ContainsKey("n") ? (string) data["n"] : null;
        userPhoto = data.ContainsKey("h") ? (string) data["h"] : null;
      } else {
        if (data != null && data.ContainsKey("e")) {
          error = (string) data["e"];
        }
      }
    }

    /// <summary>
    /// Checks the permission list, which only the success branch fills.
    /// </summary>
    public bool hasFriendsPerm(){
      return permissions.Contains("user_friends");
    }

    public bool hasPublishPerm(){
      return permissions.Contains("publish_actions");
    }

    public FBLoginData(string error) {
      this.error = error;
    }

    public bool isLoginOK() {
      return userId != null;
    }

    /// <summary>
    /// Neither a user nor an error: a failure without a message.
    /// </summary>
    public bool isLoginFail() {
      return userId == null && error == null;
    }

    public bool hasLoginError() {
      return userId == null && error != null;
    }
  }
}
