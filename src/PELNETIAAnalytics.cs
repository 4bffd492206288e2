/*
 * Base component for sending Unity Analytics events. It sends nothing when nlib.GCore reports the
 * EDITOR platform, and it stamps each event with the build version under the key "version".
 * Buffered events are flushed when the component is destroyed.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Analytics;

public class PELNETIAAnalytics : MonoBehaviour
{
    private void OnDestroy()
    {
        Analytics.FlushEvents();
    }

    protected bool isPlayingInEditor()
    {
        return nlib.GCore.get().getPlatform() == NativeComm.NComm.Platform.EDITOR;
    }

    protected string GetVersion()
    {
        return nlib.GCore.get().getBuildVersion();
    }

    // example of some client events

    public void LogEvent(string eventName, Dictionary<string, object> eventData = null)
    {
        if (isPlayingInEditor()) return;
        if (eventData == null) eventData = new Dictionary<string, object>();
        // The key is added to the caller's own dictionary, changing it in place, and Add throws if
        // a "version" entry already exists.
        eventData.Add("version", GetVersion());

        AnalyticsEvent.Custom(eventName, eventData);
    }

    public void GameStart(Dictionary<string, object> eventData = null)
    {
        if (isPlayingInEditor()) return;
        if (eventData == null) eventData = new Dictionary<string, object>();
        eventData.Add("version", GetVersion());

        AnalyticsEvent.GameStart(eventData);
    }

    public void GameOver(string levelID, Dictionary<string, object> eventData = null)
    {
        if (isPlayingInEditor()) return;
        if (eventData == null) eventData = new Dictionary<string, object>();
        eventData.Add("version", GetVersion());

        AnalyticsEvent.GameOver(levelID, eventData);
    }
}
