/*
 * Waiting screen shown while connecting. It moves to gameplay when the engine-changed event fires,
 * and Escape or the cancel button disconnects and returns to the connect screen.
 */
using UnityEngine;
using UnityEngine.UI;
using BubbleEngine;
using nlib;
using NativeComm.core;

public class UILoadingScreen : UIGameScreenBase
{
    [SerializeField] private BoardStatistics boardStats;

    /// <summary>
    /// Subscribing in OnEnable ties the listener to each visit, since ScreenManager re-enables the
    /// screen on every transition.
    /// </summary>
    private void OnEnable()
    {
        EventsController.OnServerEngineChanged.AddListener(StartGame);
    }


    private void OnDisable()
    {
        EventsController.OnServerEngineChanged.RemoveListener(StartGame);
    }
    
    private void StartGame(EngineManager em)
    {
        ScreenManager.Instance.TransitionToScreen(ScreenManager.Instance.gameplayScreen);
    }

    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.Escape) && GCore.get().isBackActionEnabled() && boardStats.BackButtonEnabled)
        {
            CancelLoading();
            return;
        }
    }

    /// <summary>
    /// Disconnects from the server before switching back to the connect screen.
    /// </summary>
    public void CancelLoading()
    {
        ServerController.Instance.OnDisconnect();
        ScreenManager.Instance.TransitionToScreen(ScreenManager.Instance.connectScreen);
    }
}
