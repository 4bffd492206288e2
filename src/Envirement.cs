/*
 * Links the two Fighter objects to the shared fight data at start, then relays attack events. The
 * local player's attacks go to the left side and the other player's attacks go to the right, each
 * carrying the point value that GameController raised.
 */
using UnityEngine;

public class Envirement : MonoBehaviour {

    [SerializeField] private Fighter leftFighter;
    [SerializeField] private Fighter rightFighter;
    [SerializeField] private FightPlayerData fightData;

    private void Start()
    {
        fightData.Initialize(leftFighter, rightFighter);

        EventsController.OnCurrentPlayerAttack.AddListener(LeftFighterAttack);
        EventsController.OnOtherPlayerAttack.AddListener(RightFighterAttack);
    }

    private void OnDestroy()
    {
        EventsController.OnCurrentPlayerAttack.RemoveListener(LeftFighterAttack);
        EventsController.OnOtherPlayerAttack.RemoveListener(RightFighterAttack);
    }

    public void LeftFighterAttack(int points)
    {
        fightData.LeftPlayerAttack(points);
    }

    public void RightFighterAttack(int points)
    {
        fightData.RightPlayerAttack(points);
    }
}
