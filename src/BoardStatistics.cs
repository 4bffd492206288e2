/*
 * Shared asset that sizes and fills the on-screen bubble grid and applies board changes to it.
 * Initialize computes a square bubble size from a measuring rect, and InitEngine then fills
 * gameBoardBubbles from player 0's board once the engine is ready and listens for player 1's
 * change sets. The highlight, merge and power methods index gameBoardBubbles by board position, so
 * their position data must match the slots filled earlier. Opponent change sets pass through
 * MergeOtherPlayerMoves, which holds one back while CurrentlyMerging is true and releases it when
 * the flag is cleared.
 */
using System;
using System.Collections.Generic;
using BubbleEngine;
using UnityEngine;
using DG.Tweening;

[CreateAssetMenu(menuName = "Game Data/Board Statistics")]
public class BoardStatistics : ScriptableObject
{
    /// <summary>
    /// Gap between neighbouring bubbles in container units, used in the bubble size calculation,
    /// spawn positions and container size.
    /// </summary>
    [SerializeField] private float bubbleSpacing = 20f;
    [SerializeField] private float turnTime = 5f;
    [SerializeField] private float waitTime = 10f;

    /// <summary>
    /// Player assets read by the names, points, state and game-over UI; Initialize resets
    /// currentPlayer and UIConnectScreen.StartConnecting resets otherPlayer.
    /// </summary>
    [SerializeField] public PlayerStats currentPlayer;
    [SerializeField] public PlayerStats otherPlayer;
    
    /// <summary>
    /// Prefab cloned for every bubble placed on the board.
    /// </summary>
    [SerializeField] private SingleBubble bubbleInstance;

    [NonSerialized] private GameBoardMeta boardMeta = null;
    [NonSerialized] private RectTransform gameContainer = null;
    /// <summary>
    /// Flat grid of bubble views indexed by board position, columns times rows long; slots can be
    /// null.
    /// </summary>
    [NonSerialized] public SingleBubble[] gameBoardBubbles = null;
    
    [NonSerialized] private bool currentlyMerging = false;
    /// <summary>
    /// Holds at most one opponent change set that arrived during a merge; a newer one replaces an
    /// older one.
    /// </summary>
    [NonSerialized] private GameBoardChangeSet blockedChangeSet = null;
    [NonSerialized] private bool isInitialized = false;
    [NonSerialized] private bool backButtonEnabled = true;

    [NonSerialized] private GameController gc = null;

    /// <summary>
    /// The gameplay screen sets this to true whenever the current player is not on the move.
    /// </summary>
    public bool InputStopped { get; set; } = false;

    public SingleBubble GetBubbleInstance()
    {
        return bubbleInstance;
    }

    public GameBoardMeta GetBoardMeta()
    {
        return boardMeta;
    }

    public float GetBubbleSpacing()
    {
        return bubbleSpacing;
    }

    public float GetTurnTime()
    {
        return turnTime;
    }
    
    public float GetWaitTime()
    {
        return waitTime;
    }

    /// <summary>
    /// Side length of one square bubble, computed in Initialize and reused for layout and spawn
    /// positions.
    /// </summary>
    public float BubbleWidth { get; set; } = 0f;

    public bool BackButtonEnabled
    {
        get => backButtonEnabled;
        set => backButtonEnabled = value;
    }

    public bool IsSinglePlayer { get; set; } = false;

    /// <summary>
    /// Clearing the flag replays the held change set, if any, and then drops it so that it is
    /// applied only once.
    /// </summary>
    public bool CurrentlyMerging
    {
        get => currentlyMerging;
        set
        {
            currentlyMerging = value;

            if (value == false && blockedChangeSet != null)
            {
                MergeOtherPlayerMoves(blockedChangeSet);
                blockedChangeSet = null;
            }
        }
    }

    /// <summary>
    /// Measures with gameContainerMath but parents bubbles into gameContainer. It resets the
    /// current player's points, and on a repeat call it destroys the previous bubbles before
    /// allocating a new array.
    /// </summary>
    public void Initialize(GameBoardMeta boardMeta, GameController gameController, RectTransform gameContainer, RectTransform gameContainerMath)
    {
        this.gc = gameController;
        
        currentPlayer.Initialize(PlayerPrefs.GetString("username", "default"));

        var containerWidth = gameContainerMath.rect.width;
        var containerHeight = gameContainerMath.rect.height;
        
        // Fit to width first: with a 1000-wide rect, 5 columns and spacing 20, the gaps take 4 ×
        // 20 = 80, so each bubble is round(920 / 5) = 184.
        var spacingWidth = (boardMeta.cols - 1) * bubbleSpacing;
        BubbleWidth = Mathf.Round((containerWidth - spacingWidth) / boardMeta.cols);

        // Height the grid would need: with 184-wide bubbles and 7 rows that is 204 × 7 − 20 =
        // 1408.
        var boardContainerHeight = (BubbleWidth + bubbleSpacing) * boardMeta.rows - bubbleSpacing;

        // If that overflows the rect, fit to height instead: a 1200-high rect with 7 rows gives
        // round((1200 − 120) / 7) = 154.
        if (boardContainerHeight > containerHeight) // DIFFERENT CALC
        {
            spacingWidth = (boardMeta.rows - 1) * bubbleSpacing;
            BubbleWidth = Mathf.Round((containerHeight - spacingWidth) / boardMeta.rows);
        }
        
        // Only a second or later call has old bubble objects to remove.
        if (isInitialized && gameBoardBubbles != null && gameBoardBubbles.Length > 0) // CLEAR CURRENT
        {
            foreach (var singleBubble in gameBoardBubbles)
            {
                if (singleBubble != null)
                    Destroy(singleBubble.gameObject);
            }
        }
        
        this.boardMeta = boardMeta;
        this.gameContainer = gameContainer;

        gameBoardBubbles = new SingleBubble[boardMeta.cols * boardMeta.rows];

        isInitialized = true;
    }

    /// <summary>
    /// Builds board metadata from the engine seed. The first call sets up at once; later calls snap
    /// the container to zero scale and rebuild in the tween's completion callback, so the old board
    /// is hidden before it is torn down.
    /// </summary>
    public void InitializeWithEngineManager(EngineManager em, GameController gameController, RectTransform gameContainer, RectTransform gameContainerMath)
    {
        var boardMeta = new GameBoardMeta(em.getSeed(), 5, 7);

        if (isInitialized == false)
        {
            Initialize(boardMeta, gameController, gameContainer, gameContainerMath);
            InitEngine(em);
            return;
        }

        gameContainer.transform.DOScale(Vector3.zero, 0f).OnComplete(() =>
        {
            Initialize(boardMeta, gameController, gameContainer, gameContainerMath);
            InitEngine(em);
        });
    }

    /// <summary>
    /// Swaps only the array references; the bubble objects and their on-screen positions are left
    /// as they are.
    /// </summary>
    public void SwapObjectsAtIndexes(int curPos, int swapPos)
    {
        SingleBubble swapBubble = gameBoardBubbles[swapPos];
        SingleBubble curBubble = gameBoardBubbles[curPos];
        gameBoardBubbles[curPos] = swapBubble;
        gameBoardBubbles[swapPos] = curBubble;
    }

    /// <summary>
    /// Creates one bubble in the slot given by each object's position, then sizes the container to
    /// the whole grid. Every position must fall inside the array allocated by Initialize.
    /// </summary>
    public void PopulateBoardWithData(GameBoardObject[] boardObjects)
    {
        foreach (var boardObject in boardObjects)
        {
            SingleBubble newBubble = Instantiate(GetBubbleInstance(), Vector3.zero, Quaternion.identity);
            // Passing worldPositionStays as false lays the bubble out relative to the container
            // instead of keeping its world placement.
            newBubble.transform.SetParent(gameContainer, false);
            newBubble.PopulateWithData(boardObject, false);
            gameBoardBubbles[boardObject.getPos()] = newBubble;
        }

        // Grid size without trailing spacing: 5 columns of 184 with spacing 20 give 204 × 5 − 20 =
        // 1000 wide.
        var contSizeDelta = new Vector2((BubbleWidth + bubbleSpacing) * boardMeta.cols - bubbleSpacing, (BubbleWidth + bubbleSpacing) * boardMeta.rows - bubbleSpacing);
        gameContainer.GetComponent<RectTransform>().sizeDelta = contSizeDelta;
    }

    /// <summary>
    /// Moves existing bubbles into their new slots and spawns bubbles for entries that have no old
    /// bubble. Each bubble animates itself from its data through UpdateWithData.
    /// </summary>
    public void MergeMovedObjects(List<GameBoardChangeMoveData> movedObjects)
    {
        var newlySpawned = new List<GameBoardChangeMoveData>();

        foreach (var moveData in movedObjects)
        {
            // A negative oldPos or an empty slot marks a bubble that enters the board rather than
            // one that moves within it.
            if (moveData.oldPos >= 0 && gameBoardBubbles[moveData.oldPos] != null)
            {
                var oldBubble = gameBoardBubbles[moveData.oldPos];
                oldBubble.UpdateWithData(moveData, true);
                // The old slot is not cleared here. It keeps the reference until another entry
                // writes to it, so entries are read in list order.
                gameBoardBubbles[moveData.newPos] = oldBubble;
            }
            else
            {
                newlySpawned.Add(moveData);
            }
        }

        // Groups the new bubbles by target column so that each column's spawns can be stacked.
        var newlySpawnedSorted = new Dictionary<int, List<GameBoardChangeMoveData>>();

        foreach (var moveData in newlySpawned)
        {
            if (newlySpawnedSorted.ContainsKey(moveData.newCol) == false)
                newlySpawnedSorted[moveData.newCol] = new List<GameBoardChangeMoveData>();

            newlySpawnedSorted[moveData.newCol].Add(moveData);
        }

        // Spawns in a column start at y = BubbleWidth and add one step for each earlier spawn in
        // that column. With width 184 and spacing 20, the second spawn in column 2 starts at x =
        // 408, y = 184 + 204 = 388.
        var startPos = BubbleWidth;
        foreach (var key in newlySpawnedSorted.Keys)
        {
            var newlySpawnedForCol = newlySpawnedSorted[key];
            newlySpawnedSorted[key].Sort(delegate(GameBoardChangeMoveData x, GameBoardChangeMoveData y) 
            { return x.newCol.CompareTo(y.newCol); } );

            for (int i = 0; i < newlySpawnedForCol.Count; ++i)
            {
                GameBoardChangeMoveData moveData = newlySpawnedForCol[i];

                var posX = key * (BubbleWidth + bubbleSpacing);
                var startPosInstance = new Vector3(posX, startPos + i * (BubbleWidth + bubbleSpacing));
                var spawnBubble = Instantiate(GetBubbleInstance(), startPosInstance, Quaternion.identity);
                spawnBubble.SetHighlight(false);
                // With worldPositionStays false, the spawn position counts as local to the
                // container.
                spawnBubble.transform.SetParent(gameContainer, false);
                spawnBubble.UpdateWithData(moveData, true);
                gameBoardBubbles[moveData.newPos] = spawnBubble;
            }
        }
    }

    /// <summary>
    /// Each listed position must hold a bubble.
    /// </summary>
    public void HighlightDeletedObjects(List<GameBoardObject> deletedObjects)
    {
        foreach (var deletedObject in deletedObjects)
        {
            gameBoardBubbles[deletedObject.getPos()].SetHighlight(true);
        }
    }
    
    /// <summary>
    /// Starts each listed bubble's removal animation; the array slots are not cleared here.
    /// </summary>
    public void MergeDeletedObjects(List<GameBoardObject> deletedObjects)
    {
        foreach (var deletedObject in deletedObjects)
        {
            gameBoardBubbles[deletedObject.getPos()].DestroyBubbleAnimated();
        }
    }

    /// <summary>
    /// A null list is ignored; otherwise each bubble at a listed position shows the power carried
    /// by its object.
    /// </summary>
    public void MarkPoweredObjects(List<GameBoardChangePoweredData> poweredObjectsData)
    {
        if (poweredObjectsData == null)
            return;
        foreach (var t in poweredObjectsData)
        {
            gameBoardBubbles[t.pos].ShowPoweredAnimated(t.obj.getPower());
        }
    }

    /// <summary>
    /// Marks bubbles whose power has fired; nothing in this class turns the mark off.
    /// </summary>
    public void PowerActivated(List<GameBoardChangePoweredData> poweredObjectsData)
    {
        if (poweredObjectsData == null)
            return;

        foreach (var t in poweredObjectsData)
        {
            gameBoardBubbles[t.pos].SetPowerHighlighted(true);
        }
    }

    public void MergeSingleTransformed(GameBoardChangeTransformData transformData)
    {
        gameBoardBubbles[transformData.pos].UpdateTransformedBubble(transformData);
    }

    /// <summary>
    /// Shrinks the board over 0.3 s, replaces every bubble with ones built from shuffleBoard, then
    /// grows the board back over 0.3 s. The array is reused, and only the slots named in
    /// shuffleBoard are refilled.
    /// </summary>
    public void MergeShuffle(GameBoardObject[] shuffleBoard)
    {
        gameContainer.transform.DOScale(Vector3.zero, 0.3f).OnComplete(() =>
        {
            foreach (var singleBubble in gameBoardBubbles)
            {
                if (singleBubble != null)
                    Destroy(singleBubble.gameObject);
            }
            
            PopulateBoardWithData(shuffleBoard);
            
            gameContainer.transform.DOScale(Vector3.one, 0.3f);
        });
    }
    
    /// <summary>
    /// Reapplies each bubble's highlight from its data; this method only switches the power mark
    /// on, never off.
    /// </summary>
    public void CheckHighlights()
    {
        foreach (var single in gameBoardBubbles)
        {
            single.SetHighlight(single.BubbleData.isHighlighted());

            if (single.BubbleData.isPowerActive())
                single.SetPowerHighlighted(true);
        }
    }

    /// <summary>
    /// Once the engine has started, the callback fills the board from player 0, grows the container
    /// over 0.3 s and subscribes to player 1's board changes as the opponent's moves.
    /// </summary>
    private void InitEngine(EngineManager em)
    {
        em.initEngine(() =>
        {
            PopulateBoardWithData(em.getPlayer(0).getBoardObjects());

            gameContainer.transform.DOScale(Vector3.one, 0.3f);

            em.getPlayer(1).setOnGameBoardChangedListener((changeSet) =>
            {
                // Announces the move through the same banner that shows server errors.
                EventsController.TriggerOnServerErrorMessage("OTHER PLAYER MADE A MOVE");
                
                MergeOtherPlayerMoves(changeSet);
            });
        });
    }

    /// <summary>
    /// Passes the change set on for scoring unless a merge is running; in that case it is held
    /// until CurrentlyMerging is set to false.
    /// </summary>
    private void MergeOtherPlayerMoves(GameBoardChangeSet changeSet)
    {
        if (CurrentlyMerging)
        {
            blockedChangeSet = changeSet;
            return;
        }
        
        gc.MergeOtherPlayerPoints(changeSet);
    }
}
