/*
 * Clears OnTakeHit on entering the hit state, so stacked hits don't replay it.
 */
using UnityEngine;

public class OnTakeHitState : StateMachineBehaviour
{
    override public void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        animator.ResetTrigger("OnTakeHit");
    }
}
