/*
 * Holds one shared static UnityEvent per game signal: board swaps, attacks by each side, local and
 * server game over, and server changes to engine, player data, moves, points and errors. Senders
 * call the matching Trigger method, and listeners subscribe directly to the public fields. Every
 * signal goes through this single point, so publishers and subscribers never reference each other.
 */
using UnityEngine;
using UnityEngine.Events;
using BubbleEngine;

public static class EventsController
{
    /// <summary>
    /// Each signal gets its own concrete, non-generic UnityEvent subclass because Unity serializes
    /// only closed, non-generic event types; marking them Serializable lets them appear in the
    /// Inspector.
    /// </summary>
    [System.Serializable] public class OnBubbleSwapEvent : UnityEvent<GameBoardObject, int, int> { }
    [System.Serializable] public class OnServerErrorMessageEvent : UnityEvent<string> { }
    [System.Serializable] public class OnServerBubbleEngineChangedEvent : UnityEvent<EngineManager> { }
    [System.Serializable] public class OnServerPlayerDataChangedEvent : UnityEvent { }
    [System.Serializable] public class OnServerMoveChangedEvent : UnityEvent { }
    [System.Serializable] public class OnServerPointsChangeEvent : UnityEvent { }
    [System.Serializable] public class OnServerGameOverEvent : UnityEvent { }
    [System.Serializable] public class OnLocalGameOverEvent : UnityEvent { }
    [System.Serializable] public class OnAttackEndEvent : UnityEvent { }
    [System.Serializable] public class OnCurrentPlayerAttackEvent : UnityEvent<int> { }
    [System.Serializable] public class OnOtherPlayerAttackEvent : UnityEvent<int> { }

    #region Prefab Events
    /// <summary>
    /// Each field is one static instance for the whole app, so listeners added with AddListener
    /// stay registered across scene loads until removed; a component that subscribes must
    /// unsubscribe when it is destroyed.
    /// </summary>
    public static OnAttackEndEvent OnAttackEnd = new OnAttackEndEvent();
    public static OnCurrentPlayerAttackEvent OnCurrentPlayerAttack = new OnCurrentPlayerAttackEvent();
    public static OnOtherPlayerAttackEvent OnOtherPlayerAttack = new OnOtherPlayerAttackEvent();
    public static OnLocalGameOverEvent OnLocalGameOver = new OnLocalGameOverEvent();

    public static OnServerErrorMessageEvent OnServerErrorMessage = new OnServerErrorMessageEvent();
    public static OnServerBubbleEngineChangedEvent OnServerEngineChanged = new OnServerBubbleEngineChangedEvent();
    public static OnServerPlayerDataChangedEvent OnServerPlayerDataChanged = new OnServerPlayerDataChangedEvent();
    public static OnServerMoveChangedEvent OnServerMoveChanged = new OnServerMoveChangedEvent();
    public static OnServerPointsChangeEvent OnServerPointsChanged = new OnServerPointsChangeEvent();
    public static OnServerGameOverEvent OnServerGameOver = new OnServerGameOverEvent();
    #endregion

    #region Control Events
    /// <summary>
    /// Carries the moved board object, then its current position, then the position it swaps into.
    /// </summary>
    public static OnBubbleSwapEvent OnBubbleSwap = new OnBubbleSwapEvent();
    #endregion

    /// <summary>
    /// Every Trigger method invokes its event synchronously, so all listeners run on the caller's
    /// thread before the call returns.
    /// </summary>
    public static void TriggerOnAttackEndEvent()
    {
        OnAttackEnd.Invoke();
    }

    public static void TriggerOnCurrentPlayerAttack(int points)
    {
        OnCurrentPlayerAttack.Invoke(points);
    }

    public static void TriggerOnOtherPlayerAttack(int points)
    {
        OnOtherPlayerAttack.Invoke(points);
    }

    public static void TriggerOnLocalGameOver()
    {
        OnLocalGameOver.Invoke();
    }

    /// <summary>
    /// The arguments pass through in the event's parameter order; swapping currentPos and swapPos
    /// would reverse the move listeners see.
    /// </summary>
    public static void TriggerOnBubbleSwap(GameBoardObject bubbleData, int currentPos, int swapPos)
    {
        OnBubbleSwap.Invoke(bubbleData, currentPos, swapPos);
    }

    public static void TriggerOnServerErrorMessage(string errorMsg)
    {
        OnServerErrorMessage.Invoke(errorMsg);
    }

    /// <summary>
    /// em is forwarded unchecked, so listeners receive whatever reference is given, including null.
    /// </summary>
    public static void TriggerOnServerEngineChanged(EngineManager em)
    {
        OnServerEngineChanged.Invoke(em);
    }

    public static void TriggerOnServerPlayerDataChanged()
    {
        OnServerPlayerDataChanged.Invoke();
    }

    public static void TriggerOnServerMoveChanged()
    {
        OnServerMoveChanged.Invoke();
    }

    public static void TriggerOnServerPointsChanged()
    {
        OnServerPointsChanged.Invoke();
    }

    public static void TriggerOnServerGameOver()
    {
        OnServerGameOver.Invoke();
    }
}
