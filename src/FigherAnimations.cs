/*
 * Animation asset for a fighter that exposes a move duration and timings derived from its clips.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "Fighting/Figher Animations")]
public class FigherAnimations : ScriptableObject
{
    [SerializeField] private AnimationClip idleAnimation;
    [SerializeField] private AnimationClip runAnimation;
    [SerializeField] private AnimationClip attackAnimation;
    [SerializeField] private AnimationClip takeHitAnimation;
    [SerializeField] private AnimationClip dieAnimation;

    [Space]
    [SerializeField] private float moveAnimationDuration = .2f;

    public float MoveAnimDuration
    {
        get { return moveAnimationDuration; }
    }

    /// <summary>
    /// Returns half the clip length, for example 0.6 s for a 1.2 s clip; the die timing below uses
    /// the full length.
    /// </summary>
    public float GetAttackAnimationLenght()
    {
        return attackAnimation.length / 2;
    }

    public float GetTakeHitAnimationLenght()
    {
        return takeHitAnimation.length / 2;
    }

    public float GetDieAnimationLenght()
    {
        return dieAnimation.length;
    }
}
