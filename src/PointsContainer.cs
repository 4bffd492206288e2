/*
 * Keeps both score texts in step with the players' points, updating on the points event and once
 * at start.
 */
using UnityEngine;
using UnityEngine.UI;

public class PointsContainer : MonoBehaviour
{
    [SerializeField] private BoardStatistics boardStats;
    [SerializeField] private Text currentPlayerScore;
    [SerializeField] private Text otherPlayerScore;

    private void Start()
    {
        EventsController.OnServerPointsChanged.AddListener(OnServerPointsChanged);
        OnServerPointsChanged();
    }

    private void OnDestroy()
    {
        EventsController.OnServerPointsChanged.RemoveListener(OnServerPointsChanged);
    }
    
    private void OnServerPointsChanged()
    {
        // If a player asset is unassigned, the text is set to null instead of throwing.
        currentPlayerScore.text = boardStats.currentPlayer?.Points.ToString();
        otherPlayerScore.text = boardStats.otherPlayer?.Points.ToString();
    }
}
