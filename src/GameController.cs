/*
 * Runs a match of the bubble-swapping board game on top of an EngineManager, in single-player or
 * networked play. Engine player 0 checks each local swap, DOTween animates it, and a legal swap
 * restarts the turn timer. A commit happens either at once when the engine asks or when the turn
 * timer runs out, and it returns a change set that MergeDataWithChanges replays as board updates,
 * attacks and point changes. The other player's moves arrive through MergeOtherPlayerPoints and
 * are replayed as attacks only. em and isSinglePlayer are replaced when the network supplies a new
 * engine.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using BubbleEngine;
using NativeComm.core;
using DG.Tweening;

public class GameController : MonoBehaviour
{

    [SerializeField] private BoardStatistics boardData;
    [SerializeField] private FigherAnimations animData;
    [SerializeField] private RectTransform gameContainer;
    [SerializeField] private RectTransform gameContainerMath;

    private EngineManager em;

    private bool isSinglePlayer;

    private void Awake()
    {
        // If the core is not initialized yet, InitalScene is loaded asynchronously in place of
        // this scene.
        if (!nlib.GCore.get().isCoreInitialized())
        {
            SceneManager.LoadSceneAsync("InitalScene");
        }
    }

    private void Start()
    {
        EventsController.OnBubbleSwap.AddListener(OnBubbleSwap);
        TimerController.OnTimerEnd.AddListener(OnTimerEnd);

        EventsController.OnServerEngineChanged.AddListener(OnServerEngineChanged);
    }

    public void StartSinglePlayer()
    {
        Dictionary<string, object> labelMap = new Dictionary<string, object>();
        // Tags the game-start analytics event as single-player.
        labelMap.Add("single_player", 1);
        TORRADORAnalytics.Instance.GameStart(labelMap);

        isSinglePlayer = true;
        boardData.IsSinglePlayer = isSinglePlayer;


        boardData.currentPlayer.SetIsOnTheMove(true);

        boardData.otherPlayer.SetIsOnTheMove(false);
        // The opponent gets a random display name from User 1 to User 999, because the integer
        // Range excludes its maximum.
        boardData.otherPlayer.Initialize("User " + UnityEngine.Random.Range(1, 1000), true);

        EventsController.TriggerOnServerMoveChanged();

        // The seed is drawn from int.MinValue + 1 up to int.MaxValue - 2, since the upper bound is
        // exclusive.
        int seed = UnityEngine.Random.Range(int.MinValue + 1, int.MaxValue - 1);
        GameBoardMeta meta = new GameBoardMeta(seed, 5, 7);

        em = new EngineManager(meta, 1);

        // The board is set up from the same meta before the engine starts. Player 0's objects are
        // filled in and the gameplay screen is shown only once initEngine's callback fires.
        boardData.Initialize(meta, this, gameContainer, gameContainerMath);

        em.initEngine(delegate
        {
            boardData.PopulateBoardWithData(em.getPlayer(0).getBoardObjects());

            ScreenManager.Instance.TransitionToScreen(ScreenManager.Instance.gameplayScreen);
        });
    }

    private void OnDestroy()
    {
        EventsController.OnBubbleSwap.RemoveListener(OnBubbleSwap);
        TimerController.OnTimerEnd.RemoveListener(OnTimerEnd);
        EventsController.OnServerEngineChanged.RemoveListener(OnServerEngineChanged);
    }

    // Local player events
    private void OnBubbleSwap(GameBoardObject bubbleData, int curPos, int swapPos)
    {
        bool isLegal;
        bool mustCommit;

        SingleBubble currentObj = boardData.gameBoardBubbles[curPos];
        SingleBubble swapObj = boardData.gameBoardBubbles[swapPos];

        try
        {
            // The engine decides whether the swap is legal and whether it must be committed at
            // once. An exception here skips all animation and is reported as a server error
            // message.
            em.getPlayer(0).changePos(currentObj.BubbleData, swapObj.BubbleData, out isLegal, out mustCommit);

            Vector3 tempPosition = currentObj.transform.position;

            Sequence swapSequence = DOTween.Sequence();

            swapSequence.Append(currentObj.transform.DOMove(swapObj.transform.position, 0.3f));
            // Inserting at time 0 runs both moves in parallel, so the two bubbles trade places
            // over 0.3 s.
            swapSequence.Insert(0, swapObj.transform.DOMove(tempPosition, 0.3f));
            swapSequence.OnComplete(delegate ()
            {

                // After the first animation the two objects sit in each other's places, so
                // repeating the same pair of moves puts them back. Input is re-enabled only when
                // that return trip ends.
                if (!isLegal)
                {
                    tempPosition = currentObj.transform.position;

                    Sequence swapBackSequence = DOTween.Sequence();

                    swapBackSequence.Append(currentObj.transform.DOMove(swapObj.transform.position, 0.3f));
                    swapBackSequence.Insert(0, swapObj.transform.DOMove(tempPosition, 0.3f));
                    swapBackSequence.OnComplete(delegate ()
                    {
                        boardData.InputStopped = false;
                    });
                }
                else if (!mustCommit)
                {
                    // A legal swap that needs no commit frees input here. One that must commit
                    // leaves input stopped until MergeDataWithChanges finishes.
                    boardData.InputStopped = false;
                }
            });

            // The completion callback reads isLegal later, but the data updates below happen now,
            // and only for legal swaps.
            if (!isLegal)
            {
                return;
            }

            // Highlight matched objects
            boardData.CheckHighlights();

            // Each legal swap restarts a turn timer, not a wait timer, so when it expires
            // OnTimerEnd commits the changes.
            TimerController.TriggerOnTimerStart(boardData.GetTurnTime(), false);

            // Change data
            boardData.SwapObjectsAtIndexes(curPos, swapPos);


            // CommitChanges stops input and the timer itself, so the turn timer just started is
            // cut short here.
            if (mustCommit)
            {
                Debug.Log("Engine Callback Must Commit -> Commit Changes");
                CommitChanges();
            }

        }
        catch (Exception e)
        {
            EventsController.TriggerOnServerErrorMessage(e.Message);
        }
    }

    private IEnumerator MergeDataWithChanges(List<GameBoardChange> changes)
    {

        // CurrentlyMerging stays true for the whole replay and is cleared only on the last line.
        boardData.CurrentlyMerging = true;

        bool shouldStartAttackAnimation = false;
        int attacksCount = 0;
        // The first pass counts groups that take points off the opponent and decides whether an
        // opening attack with 0 points is played. For example, groups of 30, 0 and 20 points give
        // attacksCount 2.
        foreach (GameBoardChange c in changes)
        {
            if (c.type == GameBoardChange.GameBoardChangeType.Delete)
            {
                foreach (GameBoardChangeGroup group in c.getPointsRemovedByGroups())
                {
                    if (group.points > 0)
                    {
                        shouldStartAttackAnimation = true;
                        attacksCount++;
                    }
                }
            }
        }

        if (shouldStartAttackAnimation)
        {
            EventsController.TriggerOnCurrentPlayerAttack(0);
            yield return new WaitForSeconds(animData.MoveAnimDuration);
        }

        bool gameOverCalled = false;
        foreach (GameBoardChange change in changes)
        {
            // delete
            if (change.type == GameBoardChange.GameBoardChangeType.Delete)
            {
                // Deleted objects are highlighted for 0.3 s before being merged out of the board,
                // then power markers and activations are applied.
                boardData.HighlightDeletedObjects(change.getDeleted());

                yield return new WaitForSeconds(0.3f);

                boardData.MergeDeletedObjects(change.getDeleted());

                // set power non powered
                boardData.MarkPoweredObjects(change.getPowered());

                // add anim for activation
                boardData.PowerActivated(change.getPowerActivated());

                foreach (GameBoardChangeGroup group in change.getPointsRemovedByGroups())
                {
                    // The counter falls once per group, so the game-over check below can fire only
                    // at the last counted group. With groups of 30 and 20 it reaches 0 on the
                    // second.
                    attacksCount--;

                    EventsController.TriggerOnCurrentPlayerAttack(group.points);
                    yield return new WaitForSeconds(animData.GetAttackAnimationLenght() / 2);

                    // Points are read before this group's RemovePoints, so the check sees the
                    // totals left by earlier groups.
                    if (boardData.currentPlayer.Points <= 0 || boardData.otherPlayer.Points <= 0)
                    {
                        if (attacksCount == 0)
                        {
                            gameOverCalled = true;
                            EventsController.TriggerOnLocalGameOver();
                        }
                    }

                    yield return new WaitForSeconds(animData.GetAttackAnimationLenght() / 2);

                    // Damage to the opponent is applied only after the full attack animation has
                    // played.
                    boardData.otherPlayer.RemovePoints(group.points);
                }

                boardData.currentPlayer.AddPoints(change.getPointsAdded());

                // A delete that scores points without attacking still waits one full attack
                // animation, which keeps the replay's pacing.
                if (change.getPointsRemovedByGroups().Count == 0)
                {
                    if (change.getPointsAdded() > 0)
                    {
                        yield return new WaitForSeconds(animData.GetAttackAnimationLenght());
                    }
                }
            }
            else if (change.type == GameBoardChange.GameBoardChangeType.Move)
            {
                boardData.MergeMovedObjects(change.getMoved());

                yield return new WaitForSeconds(0.3f);
            }
            else if (change.type == GameBoardChange.GameBoardChangeType.Transform)
            {
                boardData.PowerActivated(change.getPowerActivated());

                // Transformed objects are merged one by one, 0.05 s apart, with a 0.25 s pause
                // after the last. The 0.3 s wait below runs in every case.
                if (change.getTransformed() != null)
                {
                    foreach (GameBoardChangeTransformData transformData in change.getTransformed())
                    {
                        boardData.MergeSingleTransformed(transformData);
                        yield return new WaitForSeconds(0.05f);
                    }

                    yield return new WaitForSeconds(0.25f);
                }
                yield return new WaitForSeconds(0.3f);
            }
            else
            {
                // Any change type other than Delete, Move or Transform is treated as a shuffle of
                // the whole board.
                boardData.MergeShuffle(change.getShuffledBoard());
                yield return new WaitForSeconds(0.3f);
            }
        }


        // Game over is raised here only if no group already raised it, so the local game-over
        // event fires at most once per replay.
        if (boardData.currentPlayer.Points > 0 && boardData.otherPlayer.Points > 0)
        {
            EventsController.TriggerOnAttackEndEvent();
            yield return new WaitForSeconds(animData.MoveAnimDuration);
        }
        else
        {
            if (!gameOverCalled)
            {
                EventsController.TriggerOnLocalGameOver();
            }
        }

        if (boardData.currentPlayer.Points <= 0 || boardData.otherPlayer.Points <= 0)
        {
            // The server is told of game over whenever either side is at or below zero.
            // ServerController ignores this when it has no connector.
            ServerController.Instance.OnGameOver();
        }

        // Input is freed before the turn passes, so in single-player the local player can move
        // again right away.
        boardData.InputStopped = false;

        // In networked play the move passes to the other player once the replay ends.
        if (!isSinglePlayer)
        {
            boardData.currentPlayer.SetIsOnTheMove(false);
            boardData.otherPlayer.SetIsOnTheMove(true);

            EventsController.TriggerOnServerMoveChanged();
        }

        boardData.CurrentlyMerging = false;
    }

    // Other player events
    public void MergeOtherPlayerPoints(GameBoardChangeSet changeSet)
    {
        // Public entry point for the other player's change set; the replay runs as a coroutine on
        // this object.
        StartCoroutine(MergeOtherPlayerPointsAnimated(changeSet));
    }

    private IEnumerator MergeOtherPlayerPointsAnimated(GameBoardChangeSet changeSet)
    {
        // Only Delete changes are replayed, as attacks on the local player and points for the
        // opponent. The local board is not changed.
        List<GameBoardChange> changes = changeSet.getChanges();

        if (changes != null)
        {
            bool shouldStartAttackAnimation = false;

            int attacksCount = 0;
            foreach (GameBoardChange c in changeSet.getChanges())
            {
                if (c.type == GameBoardChange.GameBoardChangeType.Delete)
                {
                    foreach (GameBoardChangeGroup group in c.getPointsRemovedByGroups())
                    {
                        if (group.points > 0)
                        {
                            shouldStartAttackAnimation = true;
                            attacksCount++;
                        }
                    }
                }
            }

            if (shouldStartAttackAnimation)
            {
                EventsController.TriggerOnOtherPlayerAttack(0);
                yield return new WaitForSeconds(animData.MoveAnimDuration);
            }

            bool gameOverCalled = false;
            foreach (GameBoardChange change in changeSet.getChanges())
            {
                // delete
                if (change.type == GameBoardChange.GameBoardChangeType.Delete)
                {
                    foreach (GameBoardChangeGroup changeGroup in change.getPointsRemovedByGroups())
                    {
                        attacksCount -= 1;

                        EventsController.TriggerOnOtherPlayerAttack(changeGroup.points);
                        yield return new WaitForSeconds(animData.GetAttackAnimationLenght() / 2);

                        // Unlike the local replay, the counter is tested before the points are.
                        // The result is the same: the loop raises at most one game-over event.
                        if (attacksCount == 0)
                        {
                            if (boardData.currentPlayer.Points <= 0 || boardData.otherPlayer.Points <= 0)
                            {
                                gameOverCalled = true;
                                EventsController.TriggerOnLocalGameOver();
                            }
                        }

                        yield return new WaitForSeconds(animData.GetAttackAnimationLenght() / 2);

                        // Damage lands on the local player after the animation, mirroring the
                        // local replay.
                        boardData.currentPlayer.RemovePoints(changeGroup.points);
                    }

                    boardData.otherPlayer.AddPoints(change.getPointsAdded());
                }
            }

            if (boardData.currentPlayer.Points > 0 && boardData.otherPlayer.Points > 0)
            {
                EventsController.TriggerOnAttackEndEvent();
                yield return new WaitForSeconds(animData.MoveAnimDuration);
            }
            else
            {
                if (!gameOverCalled)
                {
                    EventsController.TriggerOnLocalGameOver();
                }
            }
        }

        // This runs even when the set holds no changes. If both players are still alive, the local
        // player gets the move and a wait timer starts, and its expiry commits an empty move.
        if (boardData.currentPlayer.Points > 0 && boardData.otherPlayer.Points > 0)
        {
            boardData.currentPlayer.SetIsOnTheMove(true);
            boardData.otherPlayer.SetIsOnTheMove(false);

            EventsController.TriggerOnServerMoveChanged();
            TimerController.TriggerOnTimerStart(boardData.GetWaitTime(), true);
        }
    }

    // Timer events
    private void OnTimerEnd(bool isWaitTimer)
    {
        // Timer ends that happen outside the gameplay screen are ignored.
        if (ScreenManager.Instance.CurrentScreen != ScreenManager.Instance.gameplayScreen)
        {
            return;
        }

        if (isWaitTimer)
        {
            // A wait timer ran out without a legal swap restarting it, so the engine records an
            // empty move for player 0.
            em.getPlayer(0).commitEmptyMove();

            if (!isSinglePlayer)
            {
                boardData.currentPlayer.SetIsOnTheMove(false);
                boardData.otherPlayer.SetIsOnTheMove(true);

                EventsController.TriggerOnServerMoveChanged();
            }

            Debug.Log("COMMIT EMPTY MOVE");
        }
        else
        {
            Debug.Log("OnTimerEnd -> Commit Changes");
            // A turn timer ran out, so the swaps made so far are committed.
            CommitChanges();
        }
    }

    private void CommitChanges()
    {
        // Input stays stopped until the replay started from the callback ends, or until another
        // path such as OnManualDisconnect clears it.
        boardData.InputStopped = true;

        // Stopping the timer first keeps it from expiring and committing again while the engine
        // commit is pending.
        TimerController.TriggerOnForceStopTimer();

        em.getPlayer(0).commitChanges(delegate (GameBoardChangeSet changesSet)
        {
            if (changesSet.getChanges() != null)
            {
                StartCoroutine(MergeDataWithChanges(changesSet.getChanges()));
            }
        });
    }

    // event from net
    private void OnServerEngineChanged(EngineManager engine)
    {
        Debug.Log("ON SERVER ENGINE CHANGED");

        // A server-supplied engine switches the controller to networked play and rebuilds the
        // board from it, replacing any single-player engine.
        isSinglePlayer = false;
        boardData.IsSinglePlayer = isSinglePlayer;

        em = engine;

        boardData.InitializeWithEngineManager(em, this, gameContainer, gameContainerMath);
    }

    public void OnManualDisconnect()
    {
        // Input is freed and the timer stopped before the connection closes, so nothing from this
        // game blocks input or commits in the next one.
        ScreenManager.Instance.TransitionToScreen(ScreenManager.Instance.connectScreen);
        boardData.InputStopped = false;
        TimerController.TriggerOnForceStopTimer();

        ServerController.Instance.OnDisconnect();
    }
}
