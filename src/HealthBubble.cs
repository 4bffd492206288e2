/*
 * Shows a hit's points as a minus-prefixed number, so 12 becomes "-12".
 */
using DG.Tweening;
using TMPro;
using UnityEngine;

public class HealthBubble : MonoBehaviour
{
    [SerializeField] private TextMeshProUGUI healthText;
    [SerializeField] public CanvasGroup canvasGroup;

    public void InitWithPoints(int points)
    {
        healthText.text = "-"+points;
    }
}
