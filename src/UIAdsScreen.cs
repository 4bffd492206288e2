/*
 * Ad step after a multiplayer game. On enable it blocks the back button and waits for the native
 * core's game-ended callback, which restores the button and opens the game-over screen.
 */
using nlib;
using UnityEngine;
using UnityEngine.UI;

public class UIAdsScreen : UIGameScreenBase
{
    [SerializeField] private BoardStatistics boardStats;

    private void OnEnable()
    {
        Debug.Log("SHOW AD");
        boardStats.BackButtonEnabled = false;
        GCore.get().onGameEnded(() =>
        {
            boardStats.BackButtonEnabled = true;
            SwitchToGameOver();
        });
    }

    private void SwitchToGameOver()
    {
        Debug.Log("SHOW AD CALLBACK");
        ScreenManager.Instance.TransitionToScreen(ScreenManager.Instance.gameoverScreen);
    }
}
