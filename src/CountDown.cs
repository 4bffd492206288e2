/*
 * Drives a horizontal countdown bar from the static TimerController events. A start event sets the
 * duration and the wait flag, and Update shrinks the bar's x scale each frame. Expiry raises the
 * end event with that flag, and a forced stop halts the bar and refills it to the turn time.
 */
using UnityEngine;
using UnityEngine.UI;

public class CountDown : MonoBehaviour
{
    [SerializeField] private BoardStatistics boardStatistics;
    [SerializeField] private float timeLeft;
    [SerializeField] private RectTransform timerImageTransform;

    private bool timerIsRunning;
    private bool isWaitTimer;
    private float currentTimerTime;

    private void Start()
    {
        // Listeners are added to static events that outlive this object, so OnDestroy must remove
        // them.
        TimerController.OnTimerStart.AddListener(OnTimerStart);
        TimerController.OnForceStopTimer.AddListener(ForceStopTimer);
    }

    private void OnDestroy()
    {
        TimerController.OnTimerStart.RemoveListener(OnTimerStart);
        TimerController.OnForceStopTimer.RemoveListener(ForceStopTimer);

    }

    private void Update()
    {
        if (timerIsRunning)
        {
            timeLeft -= Time.deltaTime;

            if (timeLeft >= 0)
            {
                // The scale is the fraction of time left: a 10 s timer with 4 s elapsed gives 0.6.
                timerImageTransform.localScale = new Vector3(timeLeft / currentTimerTime, 1, 1);
            }
            else
            {
                timerIsRunning = false;

                timerImageTransform.localScale = new Vector3(0.0f, 1, 1);

                // Listeners run inside this call, and one that commits changes can force-stop the
                // timer, refilling the bar before the next line runs.
                TimerController.TriggerOnTimerEnd(isWaitTimer);

                isWaitTimer = false;
            }
        }
    }

    private void OnTimerStart(float time, bool waitTimer)
    {
        currentTimerTime = time;
        timeLeft = time;
        isWaitTimer = waitTimer;

        timerIsRunning = true;
    }

    private void ForceStopTimer()
    {
        timerIsRunning = false;

        timeLeft = boardStatistics.GetTurnTime();
        timerImageTransform.localScale = new Vector3(timeLeft / boardStatistics.GetTurnTime(), 1, 1);
    }
}
