/*
 * Clears the OnAttack trigger on entering the attack state, so an extra set does not queue a
 * repeat.
 */
using UnityEngine;

public class OnAttackState : StateMachineBehaviour
{
    override public void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        animator.ResetTrigger("OnAttack");
    }

    override public void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
    }
}
