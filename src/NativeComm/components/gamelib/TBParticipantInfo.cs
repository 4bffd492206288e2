/*
 * Parses one turn-based participant: player id, last update time in Unix seconds, and status.
 */
namespace NativeComm.components.gamelib {
  using System.Collections.Generic;
  using Convert = System.Convert;

  public class TBParticipantInfo {
    public const int STATUS_OK = 1;
    public const int STATUS_INVITED = 2;
    public const int STATUS_QUIT = 3;
    public const int STATUS_DECLINED = 4;
    public const int STATUS_MATCHING = 5;
    public const int STATUS_UNKNOWN = 6;

    public readonly string playerId;
    public readonly System.DateTime lastUpdate;
    public readonly int status;

    public TBParticipantInfo(Dictionary<string, object> d) {
      playerId = (string) d["i"];
      lastUpdate = TBGameInfo.unixTimeStampToDateTime((long) d["lu"]);
      status = Convert.ToInt32((long) d["s"]);
    }

    /// <summary>
    /// Placeholder for an empty slot, with a null id, the default DateTime and STATUS_UNKNOWN.
    /// </summary>
    public TBParticipantInfo() {
      status = STATUS_UNKNOWN;
    }
  }
}
