/*
 * Turns the board's player state into a status line, rebuilt each time ReloadData is called.
 */
using UnityEngine;
using UnityEngine.UI;

public class GameplayStateMessage : MonoBehaviour
{
    [SerializeField] private BoardStatistics boardStats;
    [SerializeField] private Text messageText;

    private void Start()
    {
        messageText.text = string.Empty;
    }

    /// <summary>
    /// The checks run in order. An opponent who has not been found outranks either turn flag, and
    /// the last text covers the case where neither player is on the move.
    /// </summary>
    public void ReloadData()
    {
        if (boardStats.otherPlayer.PlayerFound == false)
        {
            messageText.text = "Waiting for other player";
        }
        else if (boardStats.currentPlayer.IsOnTheMove)
        {
            messageText.text = "Your turn";
        }
        else if (boardStats.otherPlayer.IsOnTheMove)
        {
            messageText.text = "Waiting for other player to make his move";
        }
        else
        {
            messageText.text = "Single Player OR Error State";
        }
    }
}
