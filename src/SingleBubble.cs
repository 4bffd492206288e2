/*
 * Displays one board cell as a coloured bubble in a UI grid and turns a quick drag on it into a
 * swap request. Awake builds the type-to-sprite maps and Start hooks up the pointer events.
 * Populate and UpdateWithData then place the bubble from its row and column, either instantly or
 * with a 0.3 s tween. A drag that is long, fast and close to an axis picks a direction, sets the
 * shared InputStopped flag, and raises a bubble-swap event with the neighbour's index. The power
 * number and highlights are shown, carried across moves, and cleared when the bubble is destroyed.
 */
using System.Collections.Generic;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using BubbleEngine;

public class SingleBubble : MonoBehaviour
{
    /// <summary>
    /// Shared board state: layout metrics, the InputStopped lock and the array of live bubbles.
    /// </summary>
    [SerializeField] private BoardStatistics boardData;

    [SerializeField] private Image image;
    [SerializeField] private RectTransform imageRT;
    [SerializeField] private RectTransform rt;
    [SerializeField] private Image highlightImage;

    [Space]
    [SerializeField] private Sprite redSprite;
    [SerializeField] private Sprite greenSprite;
    [SerializeField] private Sprite blueSprite;
    [SerializeField] private Sprite yellowSprite;
    [SerializeField] private Sprite whiteSprite;
    [SerializeField] private Sprite filledSprite;

    [Space]
    [SerializeField] private Sprite hRedSprite;
    [SerializeField] private Sprite hGreenSprite;
    [SerializeField] private Sprite hBlueSprite;
    [SerializeField] private Sprite hYellowSprite;
    [SerializeField] private Sprite hWhiteSprite;
    [SerializeField] private Sprite hFilledSprite;

    [Space]
    [SerializeField] private Image powerTextHighlight;
    [SerializeField] private TextMeshProUGUI powerText;
    [SerializeField] private Image powerHighlight;

    /// <summary>
    /// Normal and highlight sprites for each bubble type; a type missing from these maps throws
    /// KeyNotFoundException on lookup.
    /// </summary>
    private Dictionary<GameBoardObjectType, Sprite> objectTypeToSprite;
    private Dictionary<GameBoardObjectType, Sprite> objectTypeToHSprite;

    public SwipeDirection Direction { get; private set; }

    /// <summary>
    /// Pointer-down screen position and time, used to measure the drag.
    /// </summary>
    private Vector3 screenPoint;
    private Vector3 mStartPosition;
    private float mSwipeStartTime;
    /// <summary>
    /// A swipe must be within 35 degrees of an axis, longer than 40 pixels and faster than 400
    /// pixels per second.
    /// </summary>
    private const float mAngleRange = 35;
    private const float mMinSwipeDist = 40;
    private const float mMinVelocity = 400;

    readonly Vector2 mXAxis = new Vector2(1f, 0);
    readonly Vector2 mYAxis = new Vector2(0, 1f);

    public GameBoardObject BubbleData { get; set; }

    private Camera mainCamera;

    /// <summary>
    /// Power state remembered so UpdateWithData can redraw it on the new cell.
    /// </summary>
    private int storedPowerInt = 0;
    private bool storedPowerActivated = false;

    void Start()
    {
        // Power labels start hidden and at zero scale, so ShowPoweredAnimated can grow them from
        // nothing.
        powerText.gameObject.SetActive(false);
        powerTextHighlight.gameObject.SetActive(false);

        powerText.transform.localScale = Vector3.zero;
        powerTextHighlight.transform.localScale = Vector3.zero;

        powerHighlight.gameObject.SetActive(false);
        highlightImage.gameObject.SetActive(false);

        mainCamera = Camera.main;

        // Needs an EventTrigger on the same object; the entries are added at runtime, and each
        // casts the event data to PointerEventData.
        EventTrigger trigger = GetComponent<EventTrigger>();

        EventTrigger.Entry pointerDown = new EventTrigger.Entry();
        pointerDown.eventID = EventTriggerType.PointerDown;
        pointerDown.callback.AddListener((data) => { OnPointerDownDelegate((PointerEventData)data); });
        trigger.triggers.Add(pointerDown);

        EventTrigger.Entry pointerUp = new EventTrigger.Entry();
        pointerUp.eventID = EventTriggerType.PointerUp;
        pointerUp.callback.AddListener((data) => { OnPointerUpDelegate((PointerEventData)data); });
        trigger.triggers.Add(pointerUp);

        EventTrigger.Entry drag = new EventTrigger.Entry();
        drag.eventID = EventTriggerType.Drag;
        drag.callback.AddListener((data) => { OnPointerDragDelegate((PointerEventData)data); });
        trigger.triggers.Add(drag);
    }

    private void Awake()
    {
        // Built in Awake, which runs during instantiation before Start, so the maps exist for data
        // calls made before the first frame.
        objectTypeToSprite = new Dictionary<GameBoardObjectType, Sprite>();
        objectTypeToSprite[GameBoardObjectType.Red] = redSprite;
        objectTypeToSprite[GameBoardObjectType.Green] = greenSprite;
        objectTypeToSprite[GameBoardObjectType.Blue] = blueSprite;
        objectTypeToSprite[GameBoardObjectType.Yellow] = yellowSprite;
        objectTypeToSprite[GameBoardObjectType.White] = whiteSprite;
        objectTypeToSprite[GameBoardObjectType.Filled] = filledSprite;

        objectTypeToHSprite = new Dictionary<GameBoardObjectType, Sprite>();
        objectTypeToHSprite[GameBoardObjectType.Red] = hRedSprite;
        objectTypeToHSprite[GameBoardObjectType.Green] = hGreenSprite;
        objectTypeToHSprite[GameBoardObjectType.Blue] = hBlueSprite;
        objectTypeToHSprite[GameBoardObjectType.Yellow] = hYellowSprite;
        objectTypeToHSprite[GameBoardObjectType.White] = hWhiteSprite;
        objectTypeToHSprite[GameBoardObjectType.Filled] = hFilledSprite;
    }

    public void UpdateWithData(GameBoardChangeMoveData moveData, bool animated = false)
    {
        BubbleData = moveData.obj;
        // Carries the stored power over: a positive stored number counts as powered, so the label
        // and highlight reappear at the new cell.
        InternalUpdateWidhtData(moveData.newRow, moveData.newCol, animated,(storedPowerInt>0),storedPowerActivated,storedPowerInt);
    }

    public void PopulateWithData(GameBoardObject data, bool animated = false)
    {
        BubbleData = data;
        // Passes no power, so any power label and power highlight are hidden.
        InternalUpdateWidhtData(data.getRow(), data.getCol(), animated);
    }

    void InternalUpdateWidhtData(int row, int col, bool animated = false, bool oldWasPowered = false, bool oldWasPowerActive = false, int oldPowerNumber = 0)
    {
        image.sprite = objectTypeToSprite[BubbleData.type];
        highlightImage.sprite = objectTypeToHSprite[BubbleData.type];

        // Height of the top row above row 0. With 8 rows, width 100 and spacing 10, v is 7*110 =
        // 770, so row 0 sits at y -770 and row 7 at y 0; column 3 sits at x 330.
        float v = (boardData.GetBoardMeta().rows - 1) * (boardData.BubbleWidth + boardData.GetBubbleSpacing());
        if (!animated)
        {
            rt.anchoredPosition = new Vector2(col * (boardData.BubbleWidth + boardData.GetBubbleSpacing()), -v + row * (boardData.BubbleWidth + boardData.GetBubbleSpacing()));
        }
        else
        {
            rt.DOAnchorPos(new Vector2(col * (boardData.BubbleWidth + boardData.GetBubbleSpacing()), -v + row * (boardData.BubbleWidth + boardData.GetBubbleSpacing())), 0.3f);
        }

        // The square matches the bubble width; spacing only affects positions.
        rt.sizeDelta = new Vector2(boardData.BubbleWidth, boardData.BubbleWidth);
        
        UpdateBubbleState(oldWasPowered, oldWasPowerActive,oldPowerNumber);
    }

    public void OnPointerDownDelegate(PointerEventData data)
    {
        if(boardData.InputStopped){ return; }
        screenPoint = mainCamera.WorldToScreenPoint(gameObject.transform.position);
        // Reads Input.mousePosition rather than the event data; depth comes from the bubble's
        // screen projection.
        mStartPosition = new Vector3(Input.mousePosition.x, Input.mousePosition.y, screenPoint.z);
        mSwipeStartTime = Time.time;
    }

    public void OnPointerDragDelegate(PointerEventData data)
    {
        if (boardData.InputStopped) { return; }
        // Runs on every drag event and measures from pointer-down, so the speed is the average
        // since the press.
        float timeDelta = Time.time - mSwipeStartTime;
        Vector3 current = new Vector3(Input.mousePosition.x, Input.mousePosition.y, screenPoint.z);
        Vector2 swipe = current - mStartPosition;
        float velocy = swipe.magnitude / timeDelta;
        // Reset on each call so a drag that doesn't qualify requests nothing.
        Direction = SwipeDirection.None;
        if (velocy > mMinVelocity && swipe.magnitude > mMinSwipeDist)
        {
            swipe.Normalize();
            // Angle from the x axis. A swipe of (100, 50) is about 27 degrees, so Right. For (50,
            // 100) it is about 63, so the y axis is tried, giving about 27 and Up. A swipe of
            // (100, 100) is 45 from both axes and gives None.
            float angleOfSwipe = Vector2.Dot(swipe, mXAxis);
            angleOfSwipe = Mathf.Acos(angleOfSwipe) * Mathf.Rad2Deg;
            if (angleOfSwipe < mAngleRange)
            {
                //right
                Direction = SwipeDirection.Right;
                
            }
            else if ((180.0f - angleOfSwipe) < mAngleRange)
            {
                //left
                Direction = SwipeDirection.Left;
            }
            else
            {
                //other axis
                angleOfSwipe = Vector2.Dot(swipe, mYAxis);
                angleOfSwipe = Mathf.Acos(angleOfSwipe) * Mathf.Rad2Deg;
                if (angleOfSwipe < mAngleRange)
                {
                    Direction = SwipeDirection.Up;
                }
                else if ((180.0f - angleOfSwipe) < mAngleRange)
                {
                    Direction = SwipeDirection.Down;
                }
            }
        }

        // Once a direction is found this blocks input on every bubble, including later drag events
        // on this one.
        if (Direction != SwipeDirection.None) boardData.InputStopped = true;
        
        // Indices run row by row with rows counted upward, so left and right step by 1 and up and
        // down by the column count. On a 6-column board, index 14 swaps up with 20.
        if (Direction == SwipeDirection.Left && BubbleData.hasLeft())
        {
            EventsController.TriggerOnBubbleSwap(BubbleData, BubbleData.getPos(), BubbleData.getPos() - 1);
        }
        else if (Direction == SwipeDirection.Right && BubbleData.hasRight())
        {
            
            EventsController.TriggerOnBubbleSwap(BubbleData, BubbleData.getPos(), BubbleData.getPos() + 1);
        } else if (Direction == SwipeDirection.Up && BubbleData.hasUp())
        {
            EventsController.TriggerOnBubbleSwap(BubbleData, BubbleData.getPos(), BubbleData.getPos() + boardData.GetBoardMeta().cols);
        } else if (Direction == SwipeDirection.Down && BubbleData.hasDown())
        {
            EventsController.TriggerOnBubbleSwap(BubbleData, BubbleData.getPos(), BubbleData.getPos() - boardData.GetBoardMeta().cols);
        }else if(Direction != SwipeDirection.None)
        {
            // A direction with no neighbour on that side releases the lock so the player can try
            // again.
            boardData.InputStopped = false;
        }
    }

    public void OnPointerUpDelegate(PointerEventData data)
    {
        // No implementation needed
    }

    public void DestroyBubbleAnimated()
    {
        // Clears the stored power and hides all overlays at once, then shrinks the image over 0.3
        // s.
        storedPowerInt = 0;
        storedPowerActivated = false;
        powerHighlight.gameObject.SetActive(false);
        highlightImage.gameObject.SetActive(false);
        powerText.transform.localScale = new Vector3(0, 0, 0);
        powerTextHighlight.transform.localScale = new Vector3(0, 0, 0);
        powerText.gameObject.SetActive(false);
        powerTextHighlight.gameObject.SetActive(false);
        imageRT.DOScale(Vector3.zero, 0.3f).OnComplete(()=> {
            // Clears only the first slot holding this bubble, then destroys the object.
            for (int i = 0; i < boardData.gameBoardBubbles.Length; i++)
            {
                if (boardData.gameBoardBubbles[i] == this)
                {
                    boardData.gameBoardBubbles[i] = null;
                    break;
                }
            }
            Destroy(gameObject);
        });
    }

    public void ShowPoweredAnimated(int power)
    {
        // Black text on White bubbles, white text on all others.
        powerText.color = BubbleData.type == GameBoardObjectType.White ? Color.black : Color.white;
        SetHighlight(false);
        // Stores the number so it is carried across moves; the activated flag is left unchanged.
        storedPowerInt = power;
        powerText.gameObject.SetActive(true);
        powerTextHighlight.gameObject.SetActive(true);
        powerText.SetText(power + "");
        // Grows from the zero scale set when hidden to full size over 0.3 s.
        powerText.transform.DOScale(Vector3.one, 0.3f);
        powerTextHighlight.transform.DOScale(Vector3.one, 0.3f);
    }

    public void SetPowerHighlighted(bool hilighted)
    {
        // Passing false hides the highlight but keeps storedPowerActivated, so UpdateWithData
        // shows it again; only DestroyBubbleAnimated clears that flag.
        if (hilighted)
        {
            storedPowerActivated = true;
        }
        powerHighlight.gameObject.SetActive(hilighted);
    }

    public void UpdateTransformedBubble(GameBoardChangeTransformData transformData)
    {
        // Changes type in place without moving. The power number stays, its colour is refreshed,
        // and both highlights are hidden.
        BubbleData = transformData.obj;
        image.sprite = objectTypeToSprite[BubbleData.type];
        highlightImage.sprite = objectTypeToHSprite[BubbleData.type];
        powerText.color = BubbleData.type == GameBoardObjectType.White ? Color.black : Color.white;
        SetPowerHighlighted(false);
        SetHighlight(false);
    }

    public void UpdateBubbleState(bool oldWasPowered,bool oldWasPowerActive,int oldPowerNumber)
    {
        if (oldWasPowered)
        {
            // Shown at full scale right away, without the grow tween.
            powerText.text = oldPowerNumber+"";
            powerText.gameObject.SetActive(true);
            powerText.transform.localScale = Vector3.one;
            powerTextHighlight.gameObject.SetActive(true);
            powerTextHighlight.transform.localScale = Vector3.one;
        }
        else
        {
            powerText.transform.localScale = Vector3.zero;
            powerText.gameObject.SetActive(false);
            powerTextHighlight.transform.localScale = Vector3.zero;
            powerTextHighlight.gameObject.SetActive(false);

        }

        if (oldWasPowerActive)
        {
            powerHighlight.gameObject.SetActive(true);
        }
        else
        {
            powerHighlight.gameObject.SetActive(false);

        }
        
        // The selection highlight is always hidden after a placement.
        highlightImage.gameObject.SetActive(false);
        // Brings the image back to full size in case it had been shrunk.
        imageRT.DOScale(Vector3.one, 0.01f);
    }

    public void SetHighlight(bool highlight)
    {
        highlightImage.gameObject.SetActive(highlight);
    }

}
