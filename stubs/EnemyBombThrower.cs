/*
 * Stand-in for the game's bomb-throwing enemy, with a plain fight of its own in Update on the master:
 * it takes the nearest visible player as its target, walks at him, turns toward its rotation target,
 * backs away when he is close and enters its states through UpdateState (ThrowBomb throws its
 * bomb). OnHurt is its hurt reaction and OnDeath its death bomb, wired to EnemyHealth's events. The
 * methods the plug-in patches are kept out of inlining so that their patches always run.
 */
using System;
using System.Runtime.CompilerServices;
using Stubs;
using UnityEngine;

[Serializable]
public class SpringQuaternion
{
    /// <summary>How fast the rotation follows its target.</summary>
    public float speed = 5f;
    public float damping = 0.5f;
}

public class EnemyBombThrowerAnim : MonoBehaviour
{
    public Sound soundFootstepBootLight;
}

public class EnemyBombThrower : MonoBehaviour
{
    /// <summary>The fighting states are 4 to 9.</summary>
    public enum State { Spawn, Idle, Roam, Investigate, Notice, GoToPlayer, BackAway, ThrowBomb, ThrowBombMine, Reload, Leave, Stun }

    public Enemy enemy;
    public EnemyBombThrowerAnim anim;
    public PlayerAvatar playerTarget;
    public State currentState = State.Idle;
    public SpringQuaternion horizontalRotationSpring = new SpringQuaternion();
    public float visionRange = 12f;
    public float approachDistance = 5f;
    public float backAwayDistance = 3f;
    public float throwCooldown = 3f;
    private Quaternion horizontalRotationTarget = Quaternion.identity;
    private float _throwTimer = 1f;

    private string Who => transform.root.name;

    private void Awake()
    {
        enemy.Health.onHurt.AddListener(OnHurt);
        enemy.Health.onDeath.AddListener(OnDeath);
        horizontalRotationTarget = transform.rotation;
    }

    private void Update()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || enemy.CurrentState == EnemyState.Despawn) return;
        if (enemy.IsStunned())
        {
            enemy.NavMeshAgent.ResetPath();
            return;
        }

        playerTarget = NearestVisiblePlayer();
        if (playerTarget == null)
        {
            if (currentState >= State.Notice) UpdateState(State.Idle);
            enemy.NavMeshAgent.ResetPath();
        }
        else
        {
            if (currentState < State.Notice) UpdateState(State.Notice);
            else if (currentState == State.Notice || currentState == State.ThrowBomb) UpdateState(State.GoToPlayer);

            Vector3 toPlayer = playerTarget.transform.position - transform.position;
            toPlayer.y = 0f;
            if (toPlayer.magnitude > approachDistance) enemy.NavMeshAgent.SetDestination(playerTarget.transform.position);
            else enemy.NavMeshAgent.ResetPath();
            if (toPlayer.magnitude < backAwayDistance) BackAwayLogic();
            else if (currentState == State.BackAway) UpdateState(State.GoToPlayer);

            _throwTimer -= Time.deltaTime;
            if (_throwTimer <= 0f)
            {
                _throwTimer = throwCooldown;
                UpdateState(State.ThrowBomb);
            }
        }

        RotationStateSet();
        float follow = 1f - (float)Math.Exp(-horizontalRotationSpring.speed * Time.deltaTime);
        transform.rotation = Quaternion.Slerp(transform.rotation, horizontalRotationTarget, follow);
    }

    private PlayerAvatar NearestVisiblePlayer()
    {
        PlayerAvatar best = null;
        float bestDistance = visionRange;
        foreach (PlayerAvatar player in SemiFunc.PlayerGetList())
        {
            if (player.isDisabled || player.deadSet || Blocked(player)) continue;
            float distance = Vector3.Distance(transform.position, player.transform.position);
            if (distance > bestDistance) continue;
            bestDistance = distance;
            best = player;
        }
        return best;
    }

    private bool Blocked(PlayerAvatar player)
    {
        Vector3 eye = enemy.Vision.VisionTransform.position;
        Vector3 toPlayer = player.transform.position + Vector3.up - eye;
        return Physics.Raycast(eye, toPlayer, toPlayer.magnitude, LayerMask.GetMask("Default"));
    }

    /// <summary>True when a wall stands between the enemy's eyes and its target.</summary>
    public bool VisionBlocked() => playerTarget == null || Blocked(playerTarget);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateState(State _state)
    {
        currentState = _state;
        if (_state == State.ThrowBomb) Engine.Show($"{Who} throws its bomb at {playerTarget.name}");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RotationStateSet()
    {
        Vector3 look = playerTarget != null ? playerTarget.transform.position - transform.position : enemy.Rigidbody.rb.velocity;
        look.y = 0f;
        if (look.sqrMagnitude > 0.0001f) horizontalRotationTarget = Quaternion.LookRotation(look);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void BackAwayLogic()
    {
        Vector3 away = transform.position - playerTarget.transform.position;
        away.y = 0f;
        enemy.NavMeshAgent.SetDestination(transform.position + away.normalized * 2f);
        if (currentState == State.BackAway) return;
        UpdateState(State.BackAway);
        Engine.Show($"{Who} backs away from {playerTarget.name}");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnHurt() => Engine.Show($"{Who} reacts to the hit");

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDeath()
    {
        Engine.Show($"{Who} drops its death bomb");
        enemy.EnemyParent.Despawn();
    }
}
