/*
 * Shows text from the server-error event as a banner. It fades in over 0.3 s, stays for one second
 * and fades out over 0.3 s, and a new message restarts the timer.
 */
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

public class ErrorMessageContainer : MonoBehaviour
{
    [SerializeField] private CanvasGroup canvasGroup;
    [SerializeField] private Text message;

    private Coroutine messageHideCoroutine = null;

    /// <summary>
    /// Starts hidden but stays subscribed while inactive, because the handler reactivates the
    /// object.
    /// </summary>
    private void Start()
    {
        gameObject.SetActive(false);
        canvasGroup.alpha = 0;

        EventsController.OnServerErrorMessage.AddListener(OnErrorMessageShow);
    }

    private void OnDestroy()
    {
        EventsController.OnServerErrorMessage.RemoveListener(OnErrorMessageShow);
    }

    private void OnErrorMessageShow(string errorMsg)
    {
        gameObject.SetActive(true);
        message.text = errorMsg;
        
        // Cancels a pending hide so that the new message gets its full one-second display.
        if (messageHideCoroutine != null)
            StopCoroutine(messageHideCoroutine);
        
        canvasGroup.DOFade(1, .3f).OnComplete(() =>
        {
            // An earlier message's fade may have completed and started its hide meanwhile.
            if (messageHideCoroutine != null)
                StopCoroutine(messageHideCoroutine);
            messageHideCoroutine = StartCoroutine(HideMessage());
        });
    }

    private IEnumerator HideMessage()
    {
        yield return new WaitForSeconds(1f);
        
        canvasGroup.DOFade(0, .3f);
        // After the first message the object stays active, and only the alpha hides it.
        messageHideCoroutine = null;
    }
}
