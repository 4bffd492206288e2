/*
 * Drives one fighter sprite through a fight. On attack it runs up beside its enemy, plays the
 * attack, and makes the enemy take a hit; when the global attack-end event fires it runs back
 * home. Each hit spawns a floating damage label and a particle burst scaled by the points. On
 * local game over, the fighter at zero or fewer points plays its death and then raises the server
 * game-over event. The other fighter holds its win pose and then snaps home. awakePos is the home
 * spot, and initPosition uses Vector3.zero to mean no attack is pending.
 */
using System;
using System.Collections;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

public class Fighter : MonoBehaviour
{
    [SerializeField] private PlayerStats playerStats;
    
    [SerializeField] private Animator fighterAnimator;
    [SerializeField] public SpriteRenderer sr;
    
    /// <summary>
    /// Particle burst range; TriggerTakeHit maps minTakePoints..maxTakePoints linearly onto it.
    /// </summary>
    [SerializeField] private float minEmmiterValue = 10;
    [SerializeField] private float maxEmmiterValue = 200;
    [Space]
    [SerializeField] private int minTakePoints = 3;
    [SerializeField] private int maxTakePoints = 50;
    
    [Space]
    [SerializeField] public GameObject heartsPlaceholder;
    
    [Space]
    [SerializeField] private ParticleSystem ps;

    [Space]
    [SerializeField] private Transform textParent;
    [SerializeField] private HealthBubble spawnHealthBubble;

    [Space]
    [SerializeField] private FigherAnimations animData;
    
    [NonSerialized] private Fighter enemy;
    /// <summary>
    /// Position when the current attack began; Vector3.zero marks it as unset.
    /// </summary>
    [NonSerialized] private Vector3 initPosition;
    [NonSerialized] private Vector3 awakePos;
    [NonSerialized] private Camera mainCamera;
    
    /// <summary>
    /// Kept so repeated game-over events don't start a second copy; each coroutine nulls its own
    /// field when it finishes.
    /// </summary>
    [NonSerialized] private Coroutine gameOverCoroutine;
    [NonSerialized] private Coroutine resetOverCoroutine;
    [NonSerialized] private Tween returnTween;

    private void Start()
    {
        // Recorded once; every return run and every game-over reset goes back to this spot.
        awakePos = transform.position;
        mainCamera = Camera.main;

        // These are static events, so OnDestroy removes each listener to stop callbacks into a
        // destroyed fighter.
        EventsController.OnAttackEnd.AddListener(OnAttackAnimationComplete);
        EventsController.OnLocalGameOver.AddListener(OnLocalGameOver);
    }

    private void OnDestroy()
    {
        EventsController.OnAttackEnd.RemoveListener(OnAttackAnimationComplete);
        EventsController.OnLocalGameOver.RemoveListener(OnLocalGameOver);
    }
    
    private void OnLocalGameOver()
    {
        // Both fighters hear this event: the one at zero or fewer points dies and the other
        // celebrates.
        if(playerStats.Points <=0 && gameOverCoroutine==null)
        {
            gameOverCoroutine = StartCoroutine(GameOverAnimationCoroutine());
        }
        else if (playerStats.Points > 0 && resetOverCoroutine==null)
        {
            resetOverCoroutine = StartCoroutine(ResetStateCoroutine());
        }
    }

    private IEnumerator ResetStateCoroutine()
    {
        fighterAnimator.SetBool("OnWin",true);
        yield return new WaitForSeconds(animData.GetDieAnimationLenght()+3.1f);
        // Snaps home only if an attack started and no finished return run cleared it.
        if (initPosition !=Vector3.zero)
        {
            transform.position = awakePos;
            initPosition = Vector3.zero;
        }
        fighterAnimator.SetBool("OnWin",false);
        resetOverCoroutine = null;
    }

    private IEnumerator GameOverAnimationCoroutine()
    {
        TriggerDeath();
        yield return new WaitForSeconds(animData.GetDieAnimationLenght()+3);
        // Raised after the death animation length plus three seconds; the die flag is then reset
        // for the next round.
        EventsController.TriggerOnServerGameOver();
        ResetTriggerDeath();
        gameOverCoroutine = null;
    }
    
    public void AttackWithEnemy(Fighter enemy,int points)
    {
        // A return still under way would end this attack when it completes, so it stops here.
        returnTween?.Kill();
        this.enemy = enemy;
        // Keeps the first start position when attacks chain while the fighter is still away from
        // home.
        if (initPosition == Vector3.zero)
        {
            initPosition = transform.position;   
        }
        TriggerRunning();
        // Stands one sprite width short of the enemy, on the side facing this fighter. With the
        // enemy at x=2 and width 1.5, the target is x=0.5 from the left or x=3.5 from the right.
        Vector3 enemyTargetPosition = this.enemy.transform.position - new Vector3(this.enemy.sr.size.x, 0f);
        if (transform.position.x > this.enemy.transform.position.x)
        {
            enemyTargetPosition = this.enemy.transform.position + new Vector3(this.enemy.sr.size.x, 0f);
        }

        if (transform.position == enemyTargetPosition)
        {
            ResetTriggerRunning();
            // Zero or negative points only bring the fighter alongside, with no attack and no hit.
            if (points > 0)
            {
                TriggerAttack();
                enemy.TriggerTakeHit(points);
            }
        }
        else
        {
            // The hit lands only when the run finishes, through OnComplete.
            transform.DOMove(enemyTargetPosition, animData.MoveAnimDuration)
                .OnComplete(() =>
                {
                    ResetTriggerRunning();
                    if (points > 0)
                    {
                        TriggerAttack();
                        enemy.TriggerTakeHit(points);
                    }
                });
        }
    }

    private void OnAttackAnimationComplete()
    {
        // Every fighter hears OnAttackEnd; one with no enemy set did not attack and stays put.
        if (enemy == null)
        {
            return;
        }

        if (transform.position == awakePos)
        {
            return;
        }
        
        TriggerRunning();
        // Stored so a new AttackWithEnemy can kill it; finishing clears the attack state for the
        // next attack.
        returnTween = transform.DOMove(awakePos, animData.MoveAnimDuration)
            .OnComplete(() =>
            {
                ResetTriggerRunning();
                initPosition = Vector3.zero;
                enemy = null;
            });
    }

    public void TriggerRunning()
    {
        fighterAnimator.SetBool("OnRun",true);
    }

    public void ResetTriggerRunning()
    {
        fighterAnimator.SetBool("OnRun",false);
    }
    
    public void TriggerAttack()
    {
        fighterAnimator.SetTrigger("OnAttack");
    }
    
    public void TriggerTakeHit(int points)
    {
        Vector2 pos = mainCamera.WorldToViewportPoint(heartsPlaceholder.transform.position);
        HealthBubble hb = Instantiate(spawnHealthBubble, pos, Quaternion.identity);
        hb.InitWithPoints(points);
        hb.transform.SetParent(textParent);
        // Reset after reparenting so the label keeps its prefab size under textParent.
        hb.transform.localScale = Vector3.one;
        Vector3 screenWorldPoint;
        // Shifts the placeholder by up to half a unit in x, then projects it through the screen
        // onto textParent's rectangle, so the label sits over the fighter in UI space.
        RectTransformUtility.ScreenPointToWorldPointInRectangle(textParent.GetComponent<RectTransform>(), mainCamera.WorldToScreenPoint(heartsPlaceholder.transform.position + new Vector3(UnityEngine.Random.Range(-0.5f,0.5f), 0)), mainCamera, out screenWorldPoint);
        hb.transform.position = screenWorldPoint;
        Sequence seq=DOTween.Sequence();
        // After a 0.8 s pause the label rises to world y 3 and fades out at the same time over 0.3
        // s, then it is destroyed.
        seq.Append(hb.transform.DOMoveY(3, 0.3f).SetDelay(0.8f));
        seq.Insert(0,hb.canvasGroup.DOFade(0, 0.3f).SetDelay(0.8f));
        seq.OnComplete((() =>
        {
            Destroy(hb.gameObject);
        }));
        
        // Lerp clamps its factor, so points below 3 give 10 and points above 50 give 200. For
        // example, 26 points gives 10 + 190*23/47, about 103 particles.
        float em = Mathf.Lerp(minEmmiterValue, maxEmmiterValue, (float)(points-minTakePoints)/(maxTakePoints-minTakePoints));
        
        var settings = ps.emission;
        settings.enabled = true;
        // Replaces any earlier bursts with a single burst at time zero, run for one cycle.
        settings.SetBursts(
            new ParticleSystem.Burst[]{
                new ParticleSystem.Burst(0.0f, em, 1, 0.01f),
            }
        );
        ps.Play();
        
        fighterAnimator.SetTrigger("OnTakeHit");
    }

    public void TriggerDeath()
    {
        fighterAnimator.SetBool("OnDie",true);
    }
    
    public void ResetTriggerDeath()
    {
        fighterAnimator.SetBool("OnDie",false);
    }
}
