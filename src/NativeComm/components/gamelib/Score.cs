/*
 * Reads one leaderboard score from a native map. Each numeric field accepts several boxed numeric
 * types, and a missing key or unknown type leaves 0, while missing strings stay null.
 */
namespace NativeComm.components.gamelib {
  using System.Collections.Generic;
  using Convert = System.Convert;

  public class Score {
    public readonly long score;
    public readonly int rank;
    public readonly double percent;
    public readonly string userId;
    public readonly string userName;
    public readonly string userPicUrl; // might be null

    public Score(Dictionary<string, object> data) {
      // A null map leaves every field at its default.
      if (data == null) {
        return;
      }
      object oValue;
      if(data.TryGetValue("p", out oValue)) {
        // Percent is accepted as float, double, int or long; any other type gives 0.
        if (oValue is float) {
          percent = Convert.ToDouble((float) oValue);  
        } else if (oValue is double) {
          percent = (double) oValue;  
        } else if (oValue is int) {
          percent = Convert.ToDouble((int) oValue);  
        } else if (oValue is long) {
          percent = Convert.ToDouble((long) oValue);  
        } else {
          percent = 0d;  
        }
      } 

      object rValue;
      if(data.TryGetValue("r", out rValue)) {
        // A long rank is narrowed with Convert.ToInt32, which throws OverflowException when the
        // value is outside the int range.
        if (rValue is long) {
          rank = Convert.ToInt32((long) rValue);  
        } else if (rValue is int) {
          rank = (int) rValue;  
        } else {
          rank = 0;  
        }
      } 

      object sValue;
      if(data.TryGetValue("s", out sValue)) {
        if (sValue is long) {
          score = (long) sValue;  
        } else if (sValue is int) {
          score = Convert.ToInt64((int) sValue);  
        } else {
          score = 0;  
        }
      }

      object uValue;
      if(data.TryGetValue("u", out uValue)) {
        userName = (string) uValue;
      }

      object iValue;
      if(data.TryGetValue("i", out iValue)) {
        userId = (string) iValue;
      }

      object picUrlValue;
      if(data.TryGetValue("pu", out picUrlValue)) {
        userPicUrl = (string) picUrlValue;
      }
    }
  }
}
