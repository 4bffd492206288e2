/*
 * Announces the winner on enable and returns to the connect screen on Escape or a button press.
 */
using BubbleEngine;
using UnityEngine;
using UnityEngine.UI;

public class UIGameOverScreen : UIGameScreenBase
{
    [SerializeField] private BoardStatistics boardStats;
    [SerializeField] private Text winnerText;

    public void OnEnable()
    {
        // A player at zero points or below loses. The current player is checked first, and if
        // neither player is at or below zero the text is left as it was.
        if (boardStats.currentPlayer.Points <= 0)
        {
            winnerText.text = boardStats.otherPlayer.Username + " wins with " + boardStats.otherPlayer.Points + " points!";
            return;
        }

        if (boardStats.otherPlayer.Points <= 0)
        {
            winnerText.text = boardStats.currentPlayer.Username + " wins with " + boardStats.currentPlayer.Points + " points!";
            return;
        }
    }

    private void Update()
    {
        // Escape works only when both the native back action and the board's back-button flag
        // allow it.
        if (Input.GetKeyDown(KeyCode.Escape) && nlib.GCore.get().isBackActionEnabled() && boardStats.BackButtonEnabled)
        {
            GoToMainScreen();
            return;
        }
    }

    public void GoToMainScreen()
    {
        ScreenManager.Instance.TransitionToScreen(ScreenManager.Instance.connectScreen);
    }
}
