/*
 * Shows both player names from the board stats and refreshes them on the player-data event or when
 * the gameplay screen calls ReloadData.
 */
using UnityEngine;
using UnityEngine.UI;

public class PlayerNamesContainer : MonoBehaviour
{
    [SerializeField] private BoardStatistics boardStats;
    [SerializeField] private Text currentUsernameText;
    [SerializeField] private Text otherUsernameText;


    /// <summary>
    /// Subscribes first, then fills the texts once so they are correct before any event arrives.
    /// </summary>
    private void Start()
    {
        EventsController.OnServerPlayerDataChanged.AddListener(OnPlayerDataChanged);
        OnPlayerDataChanged();
    }

    private void OnDestroy()
    {
        EventsController.OnServerPlayerDataChanged.RemoveListener(OnPlayerDataChanged);
    }

    private void OnPlayerDataChanged()
    {
        currentUsernameText.text = boardStats.currentPlayer.Username;
        otherUsernameText.text = boardStats.otherPlayer.Username;
    }
    
    public void ReloadData()
    {
        OnPlayerDataChanged();
    }
}
