/*
 * A pooled projectile base. Shoot stores the target and payload and marks the bullet flying, and
 * the next Update restarts its particle systems and animators. Subclasses move it while it flies
 * and call RichTarget on arrival. RichTarget stops emission, hands the payload to onRichTarget,
 * spawns an optional hit effect, and returns the bullet to BulletPool 0.2 s later. Taking it out
 * of the pool resets the callback, payload, flags and particles, so nothing carries over from one
 * flight to the next.
 */
using System;
using UnityEngine;

/// <summary>
/// Groups a bullet with a token, a JSON array of targets and an arbitrary payload.
/// </summary>
public class BulletData
{
    public Bullet       bullet;
    public string       token;
    public Newtonsoft.Json.Linq.JArray  jTargets;
    public object       data;
}


public class Bullet : MonoBehaviour, IPooledObject
{
    public string           richingTargetEffect;
    /// <summary>
    /// Payload passed to onRichTarget on arrival; it is set to null each time the bullet is taken
    /// from the pool.
    /// </summary>
    public object           bulletData;
    public Action<object>   onRichTarget;

    protected Vector3       targetPoint;

    private SpriteRenderer[]    spriteRenderers;        // Спрайты. Надо учитывать их видимость при пуле
    private ParticleSystem[]    psystems;               // Эффекты. Надо учитывать их при возврате в пулл
    private Animator[]          animators;              // Аниматоры. их тоже надо учитывать
    private int                 playAnimationHash;      // Анимация, которая должна быть проиграна 

    /// <summary>
    /// Set by Shoot and consumed by the next base Update, so effects restart on the frame after
    /// launch rather than inside Shoot.
    /// </summary>
    private bool                delayedPlayRequested;   // Запрос отложенного запуска прогрывания анимаций

    private bool                isFlying;  // Полёт в процессе

    // ---------------------------------------------------------------------------
    public bool IsFlying
    {
        get
        {
            return isFlying;
        }
        set
        {
            isFlying = value;
        }
    }


    // ---------------------------------------------------------------------------
    protected void Awake()
    {
        // Children are cached once, so components added later are missed by the emission, stop and
        // restart loops.
        psystems        = this.GetComponentsInChildren<ParticleSystem>();
        animators       = this.GetComponentsInChildren<Animator>();
        spriteRenderers = this.GetComponentsInChildren<SpriteRenderer>();
        // Hash of the "Play" state, computed once and played on layer 0 of every cached animator
        // at launch.
        playAnimationHash = Animator.StringToHash("Play");
    }

    // ---------------------------------------------------------------------------
    public     void OnCreatedInPool()
    {
    }
    // ---------------------------------------------------------------------------
    public     void OnTakedOutFromPool()
    {
        ResetState();
    }
    // ---------------------------------------------------------------------------
    public     void OnWillBeReturnedToPool()
    {
    }

    // ---------------------------------------------------------------------------
    private void DelayedPlay()
    {
        // Particle systems tagged RapidEffectAutoPlayException are skipped. The rest are stopped
        // and cleared before Play, so a reused bullet shows no particles from its previous flight.
        Array.ForEach<ParticleSystem>(psystems, ps =>
        {
            if (ps.gameObject.tag != "RapidEffectAutoPlayException")
            {
                ps.Stop();
                ps.Clear();
                ps.Play();
            }
        });
        Array.ForEach<Animator>(animators, ar =>
        {
            ar.Play(playAnimationHash, 0);
        });
    }

    // ---------------------------------------------------------------------------
    protected virtual void  ResetState()
    {
        // Emission is switched back on because RichTarget turned it off during the previous
        // flight.
        TurnEmission(true);
        bulletData = null;
        onRichTarget = null;
        isFlying = false;
        delayedPlayRequested = false;
        Array.ForEach<ParticleSystem>(psystems, ps =>
        {
            if (ps.gameObject.tag != "RapidEffectAutoPlayException")
            {
                ps.Stop();
                ps.Clear();
            }
        });
    }

    // ---------------------------------------------------------------------------
    public virtual void Shoot(Vector3 to, object data)
    {
        this.targetPoint = to;
        this.bulletData = data;
        isFlying = true;
        delayedPlayRequested = true;
    }

    // ---------------------------------------------------------------------------
    protected virtual void  RichTarget()
    {
        TurnEmission(false);

        if (onRichTarget != null)
            onRichTarget(this.bulletData);

        if (!string.IsNullOrEmpty(richingTargetEffect))
        {
            RapidEffect effect = RapidEffectPool.Instance.GetEffect(richingTargetEffect, transform.position, null);
        }

        // The pool return is deferred by 0.2 s through Invoke. Until then the bullet stays in
        // place, because subclasses only move it while IsFlying is true.
        Invoke("DelayedReturningToPool", 0.2f);
        isFlying = false;
    }
    // ---------------------------------------------------------------------------
    private void DelayedReturningToPool()
    {
        BulletPool.Instance.ReturnBullet(this);
    }

    // ---------------------------------------------------------------------------
    protected virtual void   Update()
    {
        // Runs once per Shoot; the flag is cleared before the restart so later frames skip it.
        if (delayedPlayRequested)
        {
            delayedPlayRequested = false;
            DelayedPlay();
        }
    }

    // ---------------------------------------------------------------------------
    public void    TurnEmission(bool on)
    {
        Array.ForEach<ParticleSystem>(psystems,ps =>
        {
            // With emission off, no new particles spawn, but live ones play out their lifetime.
            ps.enableEmission = on;
        });
    }
}
