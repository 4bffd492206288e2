/*
 * Parses a turn-based match map into participants, creation date, status and flags. The
 * participant count is clamped by static limits, and the last update time is derived from the
 * participants.
 */
namespace NativeComm.components.gamelib {
  using System.Collections.Generic;
  using Convert = System.Convert;
  using System;

  public class TBGameInfo {

    public const int MATCH_STATUS_OK = 1;
    public const int MATCH_STATUS_OPEN = 2;
    public const int MATCH_STATUS_ENDED = 3;
    public const int MATCH_STATUS_UNKNOWN = 4;

    public readonly string gameId;
    public readonly TBParticipantInfo[] participants;
    public readonly TBParticipantInfo currentParticipant;

    public readonly bool hasMatchData;
    public readonly DateTime creationDate;
    public readonly int status;
    public readonly bool isNudgeAvailable;

    /// <summary>
    /// These static limits are shared by every instance, and 0 disables each one. They apply only
    /// to matches constructed after they are set.
    /// </summary>
    public static int maxPlayers;
    public static int minPlayers;

    private bool lastUpdateCalculated;
    private DateTime lastUpdate;


    public TBGameInfo(Dictionary<string, object> match) {
      gameId = (string) match["i"];

      List<object> ps = (List<object>) match["p"];

      int pLength = ps.Count;
      // With maxPlayers 4 and minPlayers 2, five entries give 4 participants. A single entry gives
      // 2 participants, the second being a placeholder with STATUS_UNKNOWN.
      if (maxPlayers > 0 && pLength > maxPlayers) {
        pLength = maxPlayers;
      }
      if (minPlayers > 0 && pLength < minPlayers) {
        pLength = minPlayers;
      }

      participants = new TBParticipantInfo[pLength];

      int n = ps.Count;
      // Populate array
      for (int i = 0; i < pLength; i++) {
        if (i < n) {
          participants[i] = new TBParticipantInfo((Dictionary<string, object>)ps[i]);  
        } else {
          participants[i] = new TBParticipantInfo();
        }
      }

      // These numeric fields are unboxed as long, so any other boxed type throws
      // InvalidCastException.
      hasMatchData = (long) match["hd"] == 1;
      creationDate = unixTimeStampToDateTime((long) match["cd"]);
      currentParticipant = new TBParticipantInfo((Dictionary<string, object>) match["cp"]);
      status = Convert.ToInt32((long) match["s"]);
      isNudgeAvailable = (long) match["n"] == 1;
    }

    public int[] getParticipantsStatus() {
      int length = participants.Length;
      int[] s = new int[length];
      for (int i = 0; i < length; i++) {
        s[i] = participants[i].status;
      }
      return s;
    }
    public DateTime[] getLastMoveTimes() {
      int length = participants.Length;
      DateTime[] m = new DateTime[length];
      for (int i = 0; i < length; i++) {
        m[i] = participants[i].lastUpdate;
      }
      return m;
    }

    /// <summary>
    /// Returns the latest of the creation date and the participants' last updates, computed once
    /// and cached. Placeholders hold the default DateTime and so never win.
    /// </summary>
    public DateTime getLastUpdate() {
      if (!lastUpdateCalculated) {
        lastUpdateCalculated = true;
        lastUpdate = creationDate;
        foreach (TBParticipantInfo p in participants) {
          if (p.lastUpdate > lastUpdate) {
            lastUpdate = p.lastUpdate;
          }
        }
      }
      return lastUpdate;
    }

    /// <summary>
    /// Converts seconds since the Unix epoch to local time; 86400 gives 2 January 1970 UTC, shifted
    /// to the local zone.
    /// </summary>
    public static DateTime unixTimeStampToDateTime(long unixTimeStamp) {
      DateTime dateTime = new DateTime(1970, 1, 1, 0, 0, 0, 0, System.DateTimeKind.Utc);
      dateTime = dateTime.AddSeconds(unixTimeStamp).ToLocalTime();
      return dateTime;
    }
  }
}
