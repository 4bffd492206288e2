/*
 * Reacts to server turn and game-over events. Each turn change refreshes the names and the status
 * line, and blocks the board while it is not the current player's turn. Game over logs analytics,
 * then goes to the game-over screen, via the ad screen in multiplayer.
 */
using System.Collections.Generic;
using BubbleEngine;
using UnityEngine;

public class UIGameplayScreen : UIGameScreenBase
{
    [SerializeField] private BoardStatistics boardData;
    [SerializeField] private PlayerNamesContainer playerNames;
    [SerializeField] private GameplayStateMessage messageState;
    
    [SerializeField] private GameObject bubbleOverlay;
    
    /// <summary>
    /// The overlay starts hidden; the listeners stay registered for the object's lifetime, not just
    /// while it is enabled.
    /// </summary>
    private void Start()
    {
        bubbleOverlay.SetActive(false);
        
        EventsController.OnServerMoveChanged.AddListener(OnServerMoveChanged);
        EventsController.OnServerGameOver.AddListener(OnGameOverEvent);
    }

    private void OnDestroy()
    {
        EventsController.OnServerMoveChanged.RemoveListener(OnServerMoveChanged);
        EventsController.OnServerGameOver.RemoveListener(OnGameOverEvent);
    }

    private void OnGameOverEvent()
    {
        var torradorLogEvent = new Dictionary<string, object> {{"single_player", boardData.IsSinglePlayer ? 1 : 0}};
        TORRADORAnalytics.Instance.GameOver("0", torradorLogEvent);
        
        if (boardData.IsSinglePlayer)
            ScreenManager.Instance.TransitionToScreen(ScreenManager.Instance.gameoverScreen);
        else
            ScreenManager.Instance.TransitionToScreen(ScreenManager.Instance.adsScreen);

    }

    private void OnServerMoveChanged()
    {
        playerNames.ReloadData();
        messageState.ReloadData();
        
        // The overlay and InputStopped both follow the turn flag, so the covering overlay and the
        // input block switch together.
        bubbleOverlay.SetActive(boardData.currentPlayer.IsOnTheMove == false);
        boardData.InputStopped = !boardData.currentPlayer.IsOnTheMove;
    }
}
