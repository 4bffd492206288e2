/*
 * Asset holding one player's name, turn flag and points. Initialize resets the points, and point
 * changes are announced through the points event that the score UI listens to.
 */
using System;
using UnityEngine;

[CreateAssetMenu(menuName = "Game Data/Player Statistics")]
public class PlayerStats : ScriptableObject
{
    [SerializeField] private string username;
    [SerializeField] private bool isCurrentPlayer;
    [SerializeField] private int startPoints = 1000;
    
    [NonSerialized] private bool isOnTheMove = false;
    [NonSerialized] private int currentPoints = 0;
    
    public string Username
    {
        // The current player's name always comes from saved preferences, so the stored field and
        // the setter only matter for the other player.
        get => isCurrentPlayer ? PlayerPrefs.GetString("username", "default") : username;
        set => username = value;
    }

    public bool IsOnTheMove
    {
        get => isOnTheMove;
    }

    public int Points
    {
        get => currentPoints;
    }

    public bool PlayerFound { get; private set; } = false;

    /// <summary>
    /// Resets the points to startPoints and sets the found flag, then announces the points so score
    /// displays refresh.
    /// </summary>
    public void Initialize(string username, bool playerFound = false)
    {
        this.username = username;
        PlayerFound = playerFound;
        currentPoints = startPoints;
        
        EventsController.TriggerOnServerPointsChanged();
    }

    public void SetIsOnTheMove(bool isOnMove)
    {
        isOnTheMove = isOnMove;
    }

    public void AddPoints(int points)
    {
        currentPoints += points;
        
        // Only positive amounts raise the event, so AddPoints(-5) lowers the score by 5 without
        // one.
        if (points > 0)
            EventsController.TriggerOnServerPointsChanged();
    }
    
    public void RemovePoints(int points)
    {
        currentPoints -= points;

        // As in AddPoints, a zero or negative amount changes the score without raising the event.
        if (points > 0)
            EventsController.TriggerOnServerPointsChanged();
    }
}
