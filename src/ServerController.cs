/*
 * Keeps one persistent controller for networked play. It opens a Connector with the local username
 * and a set of callbacks. Those callbacks become changes on the shared BoardStatistics and events
 * on EventsController and TimerController. OnDisconnect and OnGameOver do nothing until
 * OnStartPlayConnection has created a connector.
 */
using System;
using UnityEngine;
using nlib;
using BubbleEngine;

public class ServerController : MonoBehaviour
{
    [SerializeField] private BoardStatistics boardStats;

    public static ServerController Instance { get; protected set; }

    private Connector connector;

    private void Awake()
    {
        // A newer instance wins: the previous one's GameObject is destroyed and this one survives
        // scene loads.
        if (Instance != null)
        {
            Destroy(Instance.gameObject);
        }
        Instance = this;
        DontDestroyOnLoad(this);

        // Placeholder opponent name, shown before any opponent is initialized.
        boardStats.otherPlayer.Username = "unknown";
    }

    public void OnStartPlayConnection()
    {
        Debug.Log("ON START CONNECTION");
        // The four trailing handlers each report a message and return to the connect screen. The
        // one for a disconnected opponent also stops the timer.
        connector = new Connector(boardStats.currentPlayer.Username,
            OnEngineManagerChangedCallback,
            OnOtherPlayerConnectedCallback,
            OnGameStartedCallback,

            delegate (Exception onConnError)
            {
                Debug.Log("Conn Error: " + onConnError);
                EventsController.TriggerOnServerErrorMessage("There was a problem with internet connection! Please, try again!");

                ScreenManager.Instance.TransitionToScreen(ScreenManager.Instance.connectScreen);
            },

            delegate ()
            {
                Debug.Log("==== Old protocol, we need to update");
                EventsController.TriggerOnServerErrorMessage("Old protocol, we need to update");

                ScreenManager.Instance.TransitionToScreen(ScreenManager.Instance.connectScreen);
            },

            delegate ()
            {
                Debug.Log("==== Other player disconnected");
                EventsController.TriggerOnServerErrorMessage("Other player disconnected");

                ScreenManager.Instance.TransitionToScreen(ScreenManager.Instance.connectScreen);

                TimerController.TriggerOnForceStopTimer();
            },

            delegate ()
            {
                EventsController.TriggerOnServerErrorMessage("Invalid move");

                ScreenManager.Instance.TransitionToScreen(ScreenManager.Instance.connectScreen);
            }
            );
    }

    public void OnDisconnect()
    {
        if (connector != null)
        {
            Debug.Log("OnDisconnect(poss game over) -> THEIR MOVE");
            connector.disconnect();
        }
    }

    public void OnGameOver()
    {
        if (connector != null)
        {
            Debug.Log("ON GAME OVER -> MY MOVE");
            connector.sendGameOver();
        }
    }

    private void OnEngineManagerChangedCallback(EngineManager manager)
    {
        Debug.Log("==== On Waiting game with seed: " + manager.getSeed());

        // A new engine means the opponent moves first. The move change is raised before the engine
        // change, which GameController uses to switch to networked play.
        boardStats.currentPlayer.SetIsOnTheMove(false);
        boardStats.otherPlayer.SetIsOnTheMove(true);

        EventsController.TriggerOnServerMoveChanged();
        EventsController.TriggerOnServerEngineChanged(manager);
    }

    private void OnOtherPlayerConnectedCallback(string otherPlayerName)
    {
        Debug.Log("==== Other player name is: " + otherPlayerName);

        // The core is told the game has started as soon as an opponent's name arrives.
        GCore.get().onGameStarted();

        boardStats.otherPlayer.Initialize(otherPlayerName, true);
        EventsController.TriggerOnServerPlayerDataChanged();
    }

    private void OnGameStartedCallback(bool isFirstPlayer)
    {
        Debug.Log("==== Starting game. We are first player: " + isFirstPlayer);

        boardStats.currentPlayer.SetIsOnTheMove(isFirstPlayer);
        boardStats.otherPlayer.SetIsOnTheMove(!isFirstPlayer);

        EventsController.TriggerOnServerMoveChanged();

        // Only the first player starts a wait timer. If it runs out before a swap, GameController
        // commits an empty move.
        if (isFirstPlayer)
        {
            TimerController.TriggerOnTimerStart(boardStats.GetWaitTime(), true);
        }
    }
}
