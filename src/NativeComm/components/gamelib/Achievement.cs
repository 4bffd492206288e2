/*
 * Holds an achievement, either parsed from a native map or built from an id and a progress value,
 * and can fetch its image through NComm.
 */
namespace NativeComm.components.gamelib {
  using System.Collections.Generic;
  using Convert = System.Convert;

  public class Achievement {
    public readonly string id;
    public readonly bool isSecret;
    public readonly string name; // could be null if creation attributes not supplied
    public readonly string description;// could be null if creation attributes not supplied
    public readonly string xp; // could be null if creation attributes not supplied 
    public readonly string url; // could be null if creation attributes not supplied

    private int progress;
    private readonly string imgUrl;

    private NComm comm;

    public Achievement(string id, int progress) {
      this.id = id;
      this.progress = progress;
    }

    public Achievement(Dictionary<string, object> d) {
      id = (string) d["i"];
      // Progress may arrive as a long or an int.
      progress = d["p"] is long ? Convert.ToInt32((long) d["p"]) : (int) d["p"];
      // The mere presence of "s" marks the achievement secret; its value is not read.
      if (d.ContainsKey("s")) {
        isSecret = true;
      }
      object oValue;
      if (d.TryGetValue("n", out oValue)) {
        name = (string) oValue;
      }
      if (d.TryGetValue("d", out oValue)) {
        description = (string) oValue;
      }
      if (d.TryGetValue("x", out oValue)) {
        xp = (string) oValue;
      } else {
        // A missing xp value is shown as "--".
        xp = "--";
      }
      if (d.TryGetValue("u", out oValue)) {
        url = (string) oValue;
      }
      if (d.TryGetValue("m", out oValue)) {
        imgUrl = (string) oValue;
      }
    }

    public int getProgress() {
      return progress;
    }

    public void setProgress(int p) {
      progress = p;
    }

    public bool canLoadImage() {
      return imgUrl != null;
    }

    /// <summary>
    /// Must be set before loadImage whenever an image URL exists.
    /// </summary>
    public void setNComm(NComm comm) {
      this.comm = comm;
    }

    /// <summary>
    /// Calls cb with the downloaded bytes, ignoring the error text. With no image URL, it calls cb
    /// with null at once.
    /// </summary>
    public void loadImage(System.Action<byte[]> cb) {
      if (canLoadImage()) {
        comm.onWWWRequest(imgUrl, null, null, (byte[] b, string error) =>{
          cb(b);
        });
      } else {
        cb(null);  
      }
    }
  }
}
