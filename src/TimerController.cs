/*
 * Static hub for the countdown, with three UnityEvents: a timer start with its length and wait
 * flag, a timer end with that flag, and a forced stop. Each Trigger method invokes its event at
 * once, so listeners run inside the caller. The events live for the whole run, so every listener
 * must remove itself when destroyed.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

public static class TimerController
{
    [System.Serializable]
    public class OnTimerStartEvent : UnityEvent<float, bool> { }
    [System.Serializable]
    public class OnTimerEndEvent : UnityEvent<bool> { }
    [System.Serializable]
    public class OnForceStopTimerEvent : UnityEvent { }

    public static OnTimerStartEvent OnTimerStart = new OnTimerStartEvent();
    public static OnTimerEndEvent OnTimerEnd = new OnTimerEndEvent();
    public static OnForceStopTimerEvent OnForceStopTimer = new OnForceStopTimerEvent();

    public static void TriggerOnTimerStart(float time, bool isWaitTimer)
    {
        OnTimerStart.Invoke(time, isWaitTimer);
    }

    public static void TriggerOnTimerEnd(bool isWaitTimer)
    {
        OnTimerEnd.Invoke(isWaitTimer);
    }

    public static void TriggerOnForceStopTimer()
    {
        OnForceStopTimer.Invoke();
    }
}
