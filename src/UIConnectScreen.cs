/*
 * Start screen where the player sets a username and begins a match. Each edit saves the name to
 * preferences and Escape quits the app. Starting resets the opponent, logs an analytics game
 * start, asks the server controller to connect and shows the loading screen.
 */
using System.Collections.Generic;
using NativeComm.core;
using nlib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class UIConnectScreen : UIGameScreenBase
{
    [SerializeField] private BoardStatistics boardStats;
    [SerializeField] private Button connectButton;
    [SerializeField] private InputField usernameField;
    [SerializeField] private TextMeshProUGUI buildText;

    
    private void Start()
    {
        var currentName = PlayerPrefs.GetString("username", "default");
        usernameField.text = currentName;
    }

    /// <summary>
    /// The build text is only filled once the native core reports that it is initialized.
    /// </summary>
    private void OnEnable()
    {
        if (GCore.get().isCoreInitialized())
        {
            buildText.text = GCore.get().getBuildVersion();
        }
    }

    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.Escape) && GCore.get().isBackActionEnabled() && boardStats.BackButtonEnabled)
        {
            Application.Quit();
            return;
        }
    }

    public void StartConnecting()
    {
        // Clears the opponent's name, marks them as not found and resets their points before a new
        // match.
        boardStats.otherPlayer.Initialize(string.Empty);
        
        var torradorLogEvent = new Dictionary<string, object> {{"single_player", 0}};
        TORRADORAnalytics.Instance.GameStart(torradorLogEvent);
        ServerController.Instance.OnStartPlayConnection();

        ScreenManager.Instance.TransitionToScreen(ScreenManager.Instance.loadingScreen);
    }

    public void UsernameValueChanged()
    {
        // The current player's Username reads this preference, so the event lets the name displays
        // pick up the edit.
        PlayerPrefs.SetString("username", usernameField.text);
        PlayerPrefs.Save();
        
        EventsController.TriggerOnServerPlayerDataChanged();
    }
}
