/*
 * Runs the screen flow. It exposes itself as a static instance, opens the connect screen at start,
 * and switches screens by closing the old one and activating the new one. Leaving the gameplay
 * screen never closes it, so it stays active beneath later screens. Escape on the gameplay screen
 * disconnects through the game controller when both the native back action and the board's
 * back-button flag allow it.
 */
using DG.Tweening;
using nlib;
using NativeComm.core;
using UnityEngine;

public class ScreenManager : MonoBehaviour
{
    [SerializeField] public UIConnectScreen connectScreen;
    [SerializeField] public UILoadingScreen loadingScreen;
    [SerializeField] public UIGameplayScreen gameplayScreen;
    [SerializeField] public UIGameOverScreen gameoverScreen;
    [SerializeField] public UIAdsScreen adsScreen;

    [Space] 
    [SerializeField] private GameController gameController;
    [SerializeField] private BoardStatistics boardStats;
    
    public static ScreenManager Instance { get; protected set; }

    public UIGameScreenBase CurrentScreen
    {
        get => currentScreen;
    }
    
    private UIGameScreenBase currentScreen;

    /// <summary>
    /// Set in Awake so that other components can reach it from their Start or later.
    /// </summary>
    private void Awake()
    {
        Instance = this;
    }

    private void Start()
    {
        TransitionToScreen(connectScreen);
    }

    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.Escape) && GCore.get().isBackActionEnabled() && boardStats.BackButtonEnabled)
        {
            if (currentScreen == gameplayScreen)
            {
                gameController.OnManualDisconnect();
                return;
            }
        }
    }

    private void CloseCurrentScreen()
    {
        // The gameplay screen is kept active; it only stops being the current screen through the
        // reassignment in TransitionToScreen.
        if (currentScreen == null || currentScreen == gameplayScreen)
            return;
        
        currentScreen.GetComponent<CanvasGroup>().DOFade(0, 0);
        currentScreen.gameObject.SetActive(false);
        currentScreen = null;
    }

    public void TransitionToScreen(UIGameScreenBase screen)
    {
        if (screen == currentScreen)
            return;
        
        CloseCurrentScreen();

        currentScreen = screen;
        
        // Turning the screen off and on makes its OnEnable run on every transition, even if it was
        // already active; several screens do their setup there.
        screen.gameObject.SetActive(false);
        var screenCanvasGroup = screen.GetComponent<CanvasGroup>();
        screenCanvasGroup.alpha = 1;
        screen.gameObject.SetActive(true);
        screenCanvasGroup.DOFade(1, 0);
    }
}
