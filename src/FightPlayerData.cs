/*
 * Holds the two active fighters set by Initialize and sends each side's attack to the fighter on
 * the other side. Initialize must run before either attack method, or those methods have no
 * fighters to use.
 */
using System;
using UnityEngine;

[CreateAssetMenu(menuName="Fighting/Fight Player Data")]
public class FightPlayerData : ScriptableObject
{
    [NonSerialized] private Fighter leftFighter;
    [NonSerialized] private Fighter rightFighter;
    
    private Vector3 leftFighterInitPosition;

    public void Initialize(Fighter leftFighter, Fighter rightFighter)
    {
        this.leftFighter = leftFighter;
        this.rightFighter = rightFighter;
    }

    public void LeftPlayerAttack(int points)
    {
        leftFighter.AttackWithEnemy(rightFighter,points);
    }
    
    public void RightPlayerAttack(int points)
    {
        rightFighter.AttackWithEnemy(leftFighter, points);
    }
}
