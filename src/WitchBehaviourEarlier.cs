/*
 * Turns a bomb-throwing enemy into a witch that throws potions and heals itself, and adds Harmony
 * prefixes that switch off the base enemy's throw, death bomb, hurt handling, backing away and
 * rotation at the right moments. Only the master client or single player runs Update: it counts
 * down the attack and heal timers, picks a target, and starts a coroutine that turns toward the
 * target, winds up, shows a landing circle and spawns a networked potion. Sounds, landing circles
 * and heal visuals reach every client through Photon RPCs in multiplayer, and are called directly
 * otherwise. The coroutine and the patches share the aim target and the aiming and wind-up end
 * times. Network prefab references are registered once and kept in static fields for all
 * instances.
 */
using System.Collections;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using ExitGames.Client.Photon;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace Witch;

public sealed class WitchBehaviour : MonoBehaviour
{
    /// <summary>
    /// Radius passed to LandingCircle.Create for the warning circle. It is also the local height of
    /// the heal visual when no healOrigin is set.
    /// </summary>
    public const float LandingRadius = 1.2f;

    private const float WarnDuration = 0.5f;

    /// <summary>
    /// ShowLandingCircleRPC uses this color when the type integer is 0, and the poison color for
    /// any other value.
    /// </summary>
    private static readonly Color LandingDamageColor = new Color(1.0f, 0.35f, 0.35f, 1.0f);
    private static readonly Color LandingPoisonColor = new Color(0.45f, 0.85f, 0.45f, 1.0f);

    /// <summary>
    /// True when the config entry is absent, so the circle shows by default unless the setting
    /// exists and is off.
    /// </summary>
    private static bool ShowLandingCircle => Plugin.ShowLandingCircle == null || Plugin.ShowLandingCircle.Value;

    /// <summary>
    /// Time.time until which IsAiming is true. BeginAiming sets it to the aim budget, the wind-up
    /// overwrites it with the wind-up length plus a buffer, and EndAiming zeroes it.
    /// </summary>
    private float _aimingUntil;
    /// <summary>
    /// Player that ForceFaceTarget turns toward. It is null outside an aiming window, which makes
    /// the forced turn do nothing.
    /// </summary>
    private PlayerAvatar? _aimTarget;
    /// <summary>
    /// Reflection handle for the non-public horizontalRotationTarget field, shared by all instances
    /// and looked up on first use.
    /// </summary>
    private static FieldInfo? _rotationTargetField;
    /// <summary>
    /// Static, so the missing-field warning prints at most once across all witches.
    /// </summary>
    private static bool _rotationTargetFieldWarned;

    /// <summary>
    /// Needs a WitchPotionProjectile somewhere in its hierarchy. It is also the heal visual when
    /// healPotionPrefab is unset.
    /// </summary>
    [SerializeField]
    private GameObject? potionPrefab;

    [SerializeField]
    private Transform? throwOrigin;

    [SerializeField]
    private GameObject? healPotionPrefab;

    [SerializeField]
    private Transform? healOrigin;

    [SerializeField]
    private GameObject? healthPackDrop;

    /// <summary>
    /// Every sound is optional. PlaySoundRPC plays each one at the witch's position and skips any
    /// that are null.
    /// </summary>
    [SerializeField]
    private Sound? soundNotice;

    [SerializeField]
    private Sound? soundAmbient;

    [SerializeField]
    private Sound? soundDeath;

    [SerializeField]
    private Sound? soundDrink;

    [SerializeField]
    private Sound? soundHurt;

    [SerializeField]
    private Sound? soundThrow;

    private Enemy? _enemy;
    private EnemyHealth? _health;
    private EnemyBombThrower? _bombThrower;
    /// <summary>
    /// Seconds until the next throw attempt. It is reset to AttackCooldown when a throw starts, or
    /// to 0.5 when aiming times out.
    /// </summary>
    private float _attackTimer;
    /// <summary>
    /// Counts down on each frame the witch is not stunned. A stun sets it back to the full
    /// HealCooldown, so after waking a full cooldown must pass before the witch heals.
    /// </summary>
    private float _healTimer;
    private float _ambientTimer;
    private float _footstepTimer;
    /// <summary>
    /// End time of the freeze set by FreezeForThrow, exposed through IsThrowWindup.
    /// </summary>
    private float _windupUntil;
    /// <summary>
    /// Never reset, so the notice sound plays only on the first engaged throw in this object's
    /// life.
    /// </summary>
    private bool _hasNoticedPlayer;

    /// <summary>
    /// Sent over RPC as its int value. PlayWitchSound and PlaySoundRPC must agree on this member
    /// order.
    /// </summary>
    private enum SoundType
    {
        Notice,
        Ambient,
        Death,
        Drink,
        Hurt,
        Throw
    }

    /// <summary>
    /// Null when the prefab is missing or registration failed. Spawning then falls back to a local
    /// Object.Instantiate.
    /// </summary>
    private PrefabRef? _potionNetworkRef;
    private PrefabRef? _healthPackNetworkRef;
    /// <summary>
    /// Static caches, so REPOLib registration happens once for all witches.
    /// </summary>
    private static PrefabRef? _cachedPotionNetworkRef;
    private static PrefabRef? _cachedHealthPackNetworkRef;
    /// <summary>
    /// Every RPC path checks this for null and falls back to a direct local call.
    /// </summary>
    private PhotonView _photonView = null!;

    /// <summary>
    /// Read by PatchWitchAimDuringWindup. It covers both the turn-toward phase and the wind-up.
    /// </summary>
    internal bool IsAiming => Time.time < _aimingUntil;
    /// <summary>
    /// Read by PatchWitchNoBackAwayDuringWindup to stop backing away while the witch is frozen.
    /// </summary>
    internal bool IsThrowWindup => Time.time < _windupUntil;

    /// <summary>
    /// If Enemy or EnemyHealth cannot be found, the component disables itself, so Update never
    /// runs.
    /// </summary>
    private void Start()
    {
        _enemy = GetComponent<Enemy>() ?? GetComponentInParent<Enemy>();
        _health = _enemy?.Health ?? GetComponent<EnemyHealth>();
        _bombThrower = GetComponent<EnemyBombThrower>();
        _photonView = GetComponent<PhotonView>();

        if (_enemy == null || _health == null)
        {
            Plugin.Log?.LogWarning("WitchBehaviour requires Enemy and EnemyHealth on the same or parent object.");
            enabled = false;
            return;
        }

        // Writes the configured maximum into the base health field before calling OnSpawn. TryHeal
        // caps healing against the same MaxHealth value.
        _health.health = Plugin.MaxHealth.Value;
        _health.OnSpawn();
        // The first heal check comes one full cooldown after spawn.
        _healTimer = Plugin.HealCooldown.Value;

        // Creates the event when none exists, so AddListener cannot hit null. OnDestroy removes
        // this listener.
        _health.onHurt ??= new UnityEngine.Events.UnityEvent();
        _health.onHurt.AddListener(OnHurtSound);

        // 诊断PhotonTransformView
        var ptViews = GetComponentsInChildren<PhotonTransformView>(true);
        // Diagnostic only. For each PhotonTransformView in the children, it logs whether the
        // private position and rotation models are set and whether the view is owned locally. A
        // private field that cannot be found logs as false.
        foreach (var ptv in ptViews)
        {
            var posModelField = typeof(PhotonTransformView).GetField("m_PositionModel", BindingFlags.Instance | BindingFlags.NonPublic);
            var rotModelField = typeof(PhotonTransformView).GetField("m_RotationModel", BindingFlags.Instance | BindingFlags.NonPublic);
            var posModel = posModelField != null ? posModelField.GetValue(ptv) : null;
            var rotModel = rotModelField != null ? rotModelField.GetValue(ptv) : null;
            Plugin.Log?.LogWarning($"[Witch] PTV on '{ptv.gameObject.name}': positionModel={posModel != null}, rotationModel={rotModel != null}, photonView={ptv.photonView != null}, isMine={ptv.photonView != null && ptv.photonView.IsMine}");
        }

        // A null prefab makes the helper return null. ThrowPotion then stops at its own prefab
        // check, and TryDropHealthPack returns early.
        _potionNetworkRef = GetOrRegisterNetworkPrefab(potionPrefab!, ref _cachedPotionNetworkRef);
        _healthPackNetworkRef = GetOrRegisterNetworkPrefab(healthPackDrop!, ref _cachedHealthPackNetworkRef);

        Plugin.Log?.LogInfo($"WitchBehaviour initialized. Health = {_health.health}");
    }

    /// <summary>
    /// Returns the shared cached ref if it is set. Otherwise it reuses a ref already registered
    /// under the prefab's name, or registers the prefab, and stores the result. A failed
    /// registration is not cached, so the next witch tries again.
    /// </summary>
    private static PrefabRef? GetOrRegisterNetworkPrefab(GameObject prefab, ref PrefabRef? cachedRef)
    {
        if (prefab == null)
            return null;

        if (cachedRef != null)
            return cachedRef;

        var prefabName = prefab.name;
        // Looking up by name avoids registering a second time when a prefab with this name already
        // exists.
        if (NetworkPrefabs.HasNetworkPrefab(prefabName))
        {
            cachedRef = NetworkPrefabs.GetNetworkPrefabRef(prefabName);
            return cachedRef;
        }

        var registered = NetworkPrefabs.RegisterNetworkPrefab(prefab);
        if (registered != null)
            cachedRef = registered;

        return registered;
    }

    private void OnDestroy()
    {
        if (_health != null && _health.onHurt != null)
            _health.onHurt.RemoveListener(OnHurtSound);
    }

    /// <summary>
    /// Runs on the master client or in single player only. Ambient and footstep sounds run even
    /// while stunned. A stun then resets the heal timer and skips attacking and healing for that
    /// frame.
    /// </summary>
    private void Update()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer())
            return;

        if (_enemy == null || _health == null)
            return;

        UpdateAmbient();
        UpdateFootsteps();

        if (_enemy.IsStunned())
        {
            _healTimer = Plugin.HealCooldown.Value;
            return;
        }

        if (_attackTimer > 0f)
            _attackTimer -= Time.deltaTime;

        // The timer stays at or below zero until an engaged target appears, so the search repeats
        // every frame. The cooldown counts from the moment the coroutine starts, not from the
        // moment the potion leaves.
        if (_attackTimer <= 0f)
        {
            var target = FindNearestTarget();
            if (target != null && IsEngaged(target))
            {
                if (!_hasNoticedPlayer)
                {
                    _hasNoticedPlayer = true;
                    PlayWitchSound(SoundType.Notice);
                }
                _attackTimer = Plugin.AttackCooldown.Value;
                StartCoroutine(ThrowPotionRoutine(target));
            }
        }

        // The timer resets even when health is full. A hit that lands just after a check can
        // therefore wait up to a full cooldown before any healing.
        _healTimer -= Time.deltaTime;
        if (_healTimer <= 0f)
        {
            _healTimer = Plugin.HealCooldown.Value;
            if (_health.healthCurrent < Plugin.MaxHealth.Value)
                TryHeal();
        }
    }

    /// <summary>
    /// Ambient sound plays with random gaps of 3 to 6 seconds. The timer starts at 0, so the first
    /// one plays on the first master frame.
    /// </summary>
    private void UpdateAmbient()
    {
        if (soundAmbient == null)
            return;

        _ambientTimer -= Time.deltaTime;
        if (_ambientTimer <= 0f)
        {
            _ambientTimer = Random.Range(3.0f, 6.0f);
            PlayWitchSound(SoundType.Ambient);
        }
    }

    /// <summary>
    /// Plays the bomb thrower's light boot footstep every 0.35 to 0.5 s while the rigidbody moves
    /// faster than 0.5 units per second. It is called directly, not through an RPC.
    /// </summary>
    private void UpdateFootsteps()
    {
        if (_bombThrower == null || _bombThrower.anim == null)
            return;

        // _enemy is non-null here because Update has already returned when it is null.
        bool isWalking = _enemy!.Rigidbody != null && _enemy.Rigidbody.rb != null && _enemy.Rigidbody.rb.velocity.magnitude > 0.5f;
        if (!isWalking)
            return;

        _footstepTimer -= Time.deltaTime;
        if (_footstepTimer <= 0f)
        {
            _footstepTimer = Random.Range(0.35f, 0.5f);
            if (_bombThrower.anim.soundFootstepBootLight != null)
            {
                _bombThrower.anim.soundFootstepBootLight.Play(transform.position);
            }
        }
    }

    private void OnHurtSound()
    {
        PlayWitchSound(SoundType.Hurt);
    }

    /// <summary>
    /// In multiplayer with a view, RpcTarget.All runs PlaySoundRPC on every client, including this
    /// one. Otherwise the method is called directly.
    /// </summary>
    private void PlayWitchSound(SoundType type)
    {
        if (SemiFunc.IsMultiplayer() && _photonView != null)
        {
            _photonView.RPC(nameof(PlaySoundRPC), RpcTarget.All, (int)type);
        }
        else
        {
            PlaySoundRPC((int)type);
        }
    }

    [PunRPC]
    public void PlaySoundRPC(int type)
    {
        // Integers that match no member fall through the switch and play nothing.
        switch ((SoundType)type)
        {
            case SoundType.Notice:
                soundNotice?.Play(transform.position);
                break;
            case SoundType.Ambient:
                soundAmbient?.Play(transform.position);
                break;
            case SoundType.Death:
                soundDeath?.Play(transform.position);
                break;
            case SoundType.Drink:
                soundDrink?.Play(transform.position);
                break;
            case SoundType.Hurt:
                soundHurt?.Play(transform.position);
                break;
            case SoundType.Throw:
                soundThrow?.Play(transform.position);
                break;
        }
    }

    [PunRPC]
    public void ShowLandingCircleRPC(Vector3 pos, int type)
    {
        // Each client checks its own config, so one player can hide the circle without affecting
        // the others.
        if (!ShowLandingCircle)
            return;

        var color = type == 0 ? LandingDamageColor : LandingPoisonColor;
        LandingCircle.Create(pos, LandingRadius, color, 2.5f);
    }

    /// <summary>
    /// Turns toward the target for up to 2.5 s, stops on an invalid target or a timeout, picks a
    /// potion type, freezes, shows the landing circle, waits out the wind-up, checks again and
    /// throws. The velocity and landing point come from the target's position before the wind-up,
    /// so movement during those 0.5 s is not followed.
    /// </summary>
    private IEnumerator ThrowPotionRoutine(PlayerAvatar target)
    {
        const float MaxAimTime = 2.5f;

        BeginAiming(target, MaxAimTime);

        // 等到朝向接近目标后再开始抛掷前摇；不足部分在总预算内继续锁定朝向
        float waited = 0f;
        // Adds deltaTime each frame and exits early once the witch faces within 25 degrees of the
        // target.
        while (waited < MaxAimTime && !IsFacingTarget(target))
        {
            if (!IsThrowTargetValid(target))
            {
                EndAiming();
                yield break;
            }

            waited += Time.deltaTime;
            yield return null;
        }

        // 朝向在超时前始终对不准：不要定格在错误朝向上硬抛，放弃本次投掷让下一周期重试
        if (!IsFacingTarget(target))
        {
            Plugin.Log?.LogInfo($"[Witch] 面向超时（{MaxAimTime}s 内没转过来），放弃本次投掷");
            EndAiming();
            // A short retry delay replaces the full AttackCooldown, so the next attempt comes
            // about half a second later.
            _attackTimer = 0.5f;
            yield break;
        }

        if (!IsThrowTargetValid(target))
        {
            EndAiming();
            yield break;
        }

        // PoisonChance works as a probability from 0 to 1. For example, 0.3 gives poison whenever
        // Random.value falls below 0.3.
        var type = Random.value < Plugin.PoisonChance.Value
            ? WitchPotionProjectile.PotionType.Poison
            : WitchPotionProjectile.PotionType.Damage;

        // 前摇 0.5 秒 + 0.15 秒缓冲，期间无法动弹
        float windupDuration = 0.5f;
        // Replaces the 2.5 s aim budget with 0.65 s, so forced turning lasts through the wind-up
        // and its buffer.
        _aimingUntil = Time.time + windupDuration + 0.15f;
        FreezeForThrow(windupDuration + 0.15f);

        Vector3 startPos = ThrowOriginPosition();
        Vector3 velocity = CalculateThrowVelocity(startPos, target.transform.position);
        Vector3 landingPoint = CalculateLandingPoint(startPos, velocity);

        if (SemiFunc.IsMultiplayer() && _photonView != null)
            _photonView.RPC(nameof(ShowLandingCircleRPC), RpcTarget.All, landingPoint, (int)type);
        else
            ShowLandingCircleRPC(landingPoint, (int)type);

        // Waits only 0.5 s of the 0.65 s freeze, so the throw happens with 0.15 s of freeze still
        // left.
        yield return new WaitForSeconds(windupDuration);

        if (!IsThrowTargetValid(target))
        {
            EndAiming();
            yield break;
        }

        // 前摇结束时朝向已在面向检查中验证过，直接抛出
        ThrowPotion(startPos, velocity, type);
        // Clears aiming right after the spawn, which cuts off the last 0.15 s of aiming. The
        // freeze in _windupUntil still runs out on its own.
        EndAiming();
    }

    /// <summary>
    /// Opens the back-away patch window and stops the NavMeshAgent for the same length of time,
    /// using the game's Stop(float).
    /// </summary>
    private void FreezeForThrow(float duration)
    {
        // 停下 NavMeshAgent，避免抛瓶前仍继续靠近玩家
        _windupUntil = Time.time + duration;

        if (_enemy != null && _enemy.NavMeshAgent != null)
        {
            _enemy.NavMeshAgent.Stop(duration);
        }
    }

    /// <summary>
    /// Without a throwOrigin, the throw starts 1.5 units above the pivot.
    /// </summary>
    private Vector3 ThrowOriginPosition()
    {
        if (throwOrigin != null)
            return throwOrigin.position;

        return transform.position + Vector3.up * 1.5f;
    }

    /// <summary>
    /// Adds a stun check to IsEngaged. It runs while turning, before the wind-up and after it.
    /// </summary>
    private bool IsThrowTargetValid(PlayerAvatar target)
    {
        if (_enemy == null || _enemy.IsStunned())
            return false;

        return IsEngaged(target);
    }

    /// <summary>
    /// Rejects dead or disabled players and despawning enemies. Without a bomb thrower, any live
    /// target counts as engaged. With one, its state must lie strictly between Idle and Pop, and
    /// its vision must not be blocked.
    /// </summary>
    private bool IsEngaged(PlayerAvatar target)
    {
        if (target == null || target.deadSet || target.isDisabled)
            return false;
        if (_enemy == null)
            return false;

        if (_enemy.CurrentState == EnemyState.Despawn)
            return false;

        if (_bombThrower == null)
            return true;

        var state = _bombThrower.currentState;
        // Depends on the declaration order of EnemyBombThrower.State. Every state at or below
        // Idle, or at or above Pop, counts as not engaged.
        if (state <= EnemyBombThrower.State.Idle || state >= EnemyBombThrower.State.Pop)
            return false;

        // Require a clear line of sight before throwing.
        if (_enemy.Vision == null || _enemy.Vision.VisionTransform == null)
            return true;

        // Reached only when vision data exists. If Vision or VisionTransform is missing, the
        // branch above skips the sight test and returns true.
        return !_bombThrower.VisionBlocked();
    }

    /// <summary>
    /// 进入瞄准状态：记录目标，把持续朝向交给 Harmony 热补丁。
    /// 让女巫在瞄准+抛掷整个过程中一直面向玩家，而不是只停在咒语结束那一刻。
    /// </summary>
    private void BeginAiming(PlayerAvatar target, float duration)
    {
        _aimTarget = target;
        _aimingUntil = Time.time + duration;
        // Sets the rotation target at once instead of waiting for the next RotationStateSet call.
        ForceFaceTarget(_bombThrower);
    }

    private void EndAiming()
    {
        // Clearing the target turns ForceFaceTarget into a no-op and zeroing the time makes
        // IsAiming false, so the patch hands rotation back to the original code.
        _aimTarget = null;
        _aimingUntil = 0f;
    }

    /// <summary>
    /// 强制朝向瞄准目标：写原版玩家追踪用的 horizontalRotationTarget，
    /// 让 EnemyBombThrower.Update 末尾的 RotationStateSet 下一帧用它转身。
    /// 这样无视原状态机、视野判定和 BackAway 覆写，女巫会一直原地转向玩家。
    /// </summary>
    internal void ForceFaceTarget(EnemyBombThrower? bt)
    {
        if (bt == null || _aimTarget == null)
            return;

        // The ??= assigns only when the cache is null, so a failed lookup is retried on later
        // calls while the warning still prints once.
        _rotationTargetField ??= typeof(EnemyBombThrower).GetField("horizontalRotationTarget", BindingFlags.Instance | BindingFlags.NonPublic);
        if (_rotationTargetField == null)
        {
            if (!_rotationTargetFieldWarned)
            {
                _rotationTargetFieldWarned = true;
                Plugin.Log?.LogWarning("[Witch] 取不到 EnemyBombThrower.horizontalRotationTarget，无法接管瞄准朝向，会退回原版转向（可能出现『先扔后转身』）。");
            }
            return;
        }

        // Measures from the enemy rigidbody's position when one exists, not from the thrower's own
        // transform.
        var basePos = bt.enemy != null && bt.enemy.Rigidbody != null
            ? bt.enemy.Rigidbody.transform.position
            : bt.transform.position;
        var toTarget = _aimTarget.transform.position - basePos;
        toTarget.y = 0f;
        // A target within 0.01 units horizontally (0.0001 squared) leaves the previous rotation
        // target unchanged.
        if (toTarget.sqrMagnitude < 0.0001f)
            return;

        var rot = Quaternion.LookRotation(toTarget);
        // Strips pitch and roll so the stored rotation is a pure yaw.
        rot.eulerAngles = new Vector3(0f, rot.eulerAngles.y, 0f);
        _rotationTargetField.SetValue(bt, rot);

        // 原版用弹簧 Lerp 转向；提高速度与阻尼，让转身跟上
        if (bt.horizontalRotationSpring != null)
        {
            // These values are written on every call and never restored, so they stay on this
            // thrower after aiming ends.
            bt.horizontalRotationSpring.speed = 8f;
            bt.horizontalRotationSpring.damping = 0.7f;
        }
    }

    /// <summary>
    /// Compares this transform's forward, not the rigidbody's, with the flat direction to the
    /// target, and accepts up to 25 degrees. Anything within 0.1 units horizontally (0.01 squared)
    /// counts as facing, because no direction can be measured.
    /// </summary>
    private bool IsFacingTarget(PlayerAvatar target)
    {
        if (target == null)
            return false;

        var toTarget = target.transform.position - transform.position;
        toTarget.y = 0f;

        if (toTarget.sqrMagnitude < 0.01f)
            return true;

        var angle = Vector3.Angle(transform.forward, toTarget);
        const float maxAngle = 25f;
        return angle <= maxAngle;
    }

    /// <summary>
    /// In single player it launches the projectile itself. In multiplayer it does not call Launch
    /// here, and the type and velocity travel only as instantiation data.
    /// </summary>
    private void ThrowPotion(Vector3 startPos, Vector3 velocity, WitchPotionProjectile.PotionType type)
    {
        if (potionPrefab == null)
        {
            Plugin.Log?.LogWarning("WitchBehaviour.potionPrefab is not assigned.");
            return;
        }

        // 让瓶子朝向水平投掷方向
        var flatVel = velocity;
        flatVel.y = 0f;
        Quaternion lookRot = flatVel.sqrMagnitude > 0.01f
            ? Quaternion.LookRotation(flatVel)
            : Quaternion.identity;
        // Adds a 90 degree yaw to the flight heading for the bottle's orientation.
        var rotation = lookRot * Quaternion.Euler(0f, 90f, 0f);

        // Packs the potion type as an int, then the launch velocity, as Photon instantiation data.
        object[] instantiateData = new object[]
        {
            (int)type,
            velocity
        };

        GameObject? potion = _potionNetworkRef != null
            ? NetworkPrefabs.SpawnNetworkPrefab(_potionNetworkRef, startPos, rotation, 0, instantiateData)
            : Object.Instantiate(potionPrefab, startPos, rotation);
        if (potion == null)
        {
            Plugin.Log?.LogWarning("[Witch] Failed to spawn potion.");
            return;
        }

        // 脚本可能挂在子物体上
        var projectile = potion.GetComponentInChildren<WitchPotionProjectile>();
        if (projectile == null)
        {
            Plugin.Log?.LogWarning("potionPrefab is missing WitchPotionProjectile component.");
            // A spawned object without the script is destroyed, so no inert potion stays in the
            // level.
            Object.Destroy(potion);
            return;
        }

        // These assignments change only this client's instance.
        projectile.enemyHost = _enemy;
        projectile.potionType = type;
        
        PlayWitchSound(SoundType.Throw);

        // 单机模式下直接在本地发射
        if (!SemiFunc.IsMultiplayer())
        {
            projectile.Launch(velocity);
        }
    }

    /// <summary>
    /// Steps the flight with semi-implicit Euler at 0.04 s, for at most 250 steps or 10 s of
    /// flight. Each segment is raycast against the listed layers. It returns the start of the first
    /// blocked segment, or the final position if nothing is hit.
    /// </summary>
    private Vector3 CalculateLandingPoint(Vector3 start, Vector3 velocity)
    {
        var pos = start;
        var vel = velocity;
        float gravity = Physics.gravity.y;
        float timeStep = 0.04f;

        // The simulation passes through colliders on any layer missing from this list.
        var layerMask = LayerMask.GetMask(
            "Default", "PhysGrabObject", "PhysGrabObjectCart",
            "PhysGrabObjectHinge", "StaticGrabObject");

        for (int i = 0; i < 250; i++)
        {
            Vector3 prevPos = pos;
            vel.y += gravity * timeStep;
            pos += vel * timeStep;

            // 检查这一段是否穿过了物理碰撞体
            Vector3 delta = pos - prevPos;
            float dist = delta.magnitude;
            if (dist > 0.001f)
            {
                if (Physics.Raycast(prevPos, delta.normalized, dist, layerMask))
                {
                    // Returns prevPos rather than the hit point, so the marker can sit up to one
                    // step short of the surface.
                    return prevPos;
                }
            }
        }

        return pos;
    }

    /// <summary>
    /// Keeps the speed fixed at ThrowSpeed and solves for the elevation angle whose parabola passes
    /// through the target.
    /// </summary>
    private Vector3 CalculateThrowVelocity(Vector3 start, Vector3 target)
    {
        Vector3 delta = target - start;
        float dy = delta.y;
        delta.y = 0f;
        float dx = delta.magnitude;

        // 近距离（例如玩家在头顶）：退化为直上抛，避免除以极小值
        if (dx < 0.1f)
        {
            return Vector3.up * Plugin.ThrowSpeed.Value;
        }

        // Dividing by dx, which is at least 0.1 here, gives a unit horizontal direction.
        Vector3 horizontalDir = delta / dx;

        float g = Mathf.Abs(Physics.gravity.y);
        float v0 = Plugin.ThrowSpeed.Value;

        // 抛物线：tanTheta = (v0² - sqrt(v0⁴ - g·[g·dx² + 2·v0²·dy])) / (g·dx)
        //        tan θ = s,   dy - s·dx = (g·dx²) / (2·v0²·(1+s²))，即 tan θ 满足二次方程
        float a = g * dx * dx / (2f * v0 * v0);
        // With s = tan θ, the trajectory gives a·s² − dx·s + (dy + a) = 0, and this is its
        // discriminant. Example: v0 = 10, g = 9.81, dx = 5, dy = 0 gives a ≈ 1.226 and disc ≈
        // 18.99. Then tanθ = (5 − 4.357)/2.453 ≈ 0.262, about 14.7 degrees.
        float disc = dx * dx - 4f * a * (dy + a);

        float tanTheta;
        if (disc < 0f)
        {
            // 目标在最大射程之外：按 45° 抛出（最远射程）
            tanTheta = 1f;
        }
        else
        {
            // The minus root picks the lower, flatter of the two arcs. The plus root would be the
            // high lob.
            tanTheta = (dx - Mathf.Sqrt(disc)) / (2f * a);
            // 低角度解为负时改为水平抛出
            if (tanTheta < 0f)
            {
                tanTheta = 0f;
            }
        }

        // Turns tan θ into cos and sin. For tan 1, both are about 0.707, so each velocity
        // component is about 0.707·v0.
        float cosT = 1f / Mathf.Sqrt(1f + tanTheta * tanTheta);
        float sinT = tanTheta * cosT;

        // 按仰角 θ 拆分为水平与竖直分量
        Vector3 velocity = horizontalDir * v0 * cosT;
        velocity.y = v0 * sinT;
        return velocity;
    }

    /// <summary>
    /// With a bomb thrower, only its current playerTarget is considered, and null is returned when
    /// that target is invalid or out of AttackRange, even if another player is closer. Without one,
    /// the nearest valid player within AttackRange wins. On ties the later player in the list wins,
    /// because the comparison is &lt;=.
    /// </summary>
    private PlayerAvatar? FindNearestTarget()
    {
        if (_bombThrower != null)
        {
            var bTarget = _bombThrower.playerTarget;
            if (bTarget != null && !bTarget.isDisabled && !bTarget.deadSet && bTarget.playerHealth != null)
            {
                float dist = Vector3.Distance(transform.position, bTarget.transform.position);
                if (dist <= Plugin.AttackRange.Value)
                    return bTarget;
            }
            return null;
        }

        PlayerAvatar? result = null;
        float nearestDist = Plugin.AttackRange.Value;

        foreach (var player in GameDirector.instance.PlayerList)
        {
            if (player == null || player.isDisabled || player.deadSet)
                continue;

            if (player.playerHealth == null)
                continue;

            float dist = Vector3.Distance(transform.position, player.transform.position);
            if (dist <= nearestDist)
            {
                nearestDist = dist;
                result = player;
            }
        }

        return result;
    }

    private void TryHeal()
    {
        // Never heals past MaxHealth. For example, max 100, current 90 and HealAmount 25 give a
        // heal of 10.
        int amount = Mathf.Min(Plugin.HealAmount.Value, Plugin.MaxHealth.Value - _health!.healthCurrent);
        if (amount <= 0)
            return;

        _health.Heal(amount);
        SpawnHealPotionVisual();
        PlayWitchSound(SoundType.Drink);
        Plugin.Log?.LogInfo($"[Witch] Healed {amount}, current = {_health.healthCurrent}");
    }

    /// <summary>
    /// Shows the visual on all clients through the RPC, or calls it directly when offline.
    /// </summary>
    private void SpawnHealPotionVisual()
    {
        Plugin.Log?.LogWarning($"[Witch] SpawnHealPotionVisual, mp={SemiFunc.IsMultiplayer()}, pv={(_photonView != null)}");
        if (SemiFunc.IsMultiplayer() && _photonView != null)
        {
            _photonView.RPC(nameof(SpawnHealPotionVisualRPC), RpcTarget.All);
        }
        else
        {
            SpawnHealPotionVisualRPC();
        }
    }

    /// <summary>
    /// Spawns a kinematic copy of the potion with its projectile script disabled, as a child at
    /// healOrigin or at (0, LandingRadius, 0.6) local to the witch. It plays the copy's particles
    /// detached and destroys the copy after 1 s.
    /// </summary>
    private void SpawnHealPotionVisualLocal()
    {
        var visual = healPotionPrefab != null ? healPotionPrefab : potionPrefab;
        Plugin.Log?.LogWarning($"[Witch] SpawnHealPotionVisualLocal, healPrefab={healPotionPrefab != null}, potionPrefab={potionPrefab != null}");
        if (visual == null)
            return;

        // 治疗瓶用单独的 prefab（若指定），否则复用 potionPrefab
        Transform parent = healOrigin != null ? healOrigin : transform;
        Vector3 localPos = healOrigin != null ? Vector3.zero : new Vector3(0f, LandingRadius, 0.6f);

        var potion = Instantiate(visual, parent);
        Plugin.Log?.LogWarning($"[Witch] SpawnHealPotionVisualLocal: visual={(potion != null ? "OK" : "NULL")}, prefab={visual.name}, parent={parent.name}, isClient={!SemiFunc.IsMasterClientOrSingleplayer()}");

        // 贴在女巫胸口（或 healOrigin 局部坐标）
        potion.transform.localPosition = localPos;
        potion.transform.localRotation = Quaternion.Euler(0f, 90f, 0f);

        var rb = potion.GetComponentInChildren<Rigidbody>();
        // Kinematic, so the attached copy is not moved by physics.
        if (rb != null)
            rb.isKinematic = true;

        var projectile = potion.GetComponentInChildren<WitchPotionProjectile>();
        if (projectile != null)
            projectile.enabled = false;

        // 服用：播放瓶子上的粒子，以世界坐标播放、播完后销毁
        PlayHealPotionParticles(potion);

        Destroy(potion, 1f);
    }

    [PunRPC]
    public void SpawnHealPotionVisualRPC()
    {
        Plugin.Log?.LogWarning("[Witch] SpawnHealPotionVisualRPC received (client)");
        SpawnHealPotionVisualLocal();
    }

    /// <summary>
    /// Detaching before Play means the bottle's 1 s destroy cannot cut the effect short.
    /// </summary>
    private void PlayHealPotionParticles(GameObject visual)
    {
        var particleSystems = visual.GetComponentsInChildren<ParticleSystem>(true);
        for (int i = 0; i < particleSystems.Length; i++)
        {
            var ps = particleSystems[i];
            if (ps == null)
                continue;

            // 脱离瓶子，让已发射的粒子在世界坐标里播完（瓶子销毁不影响粒子）
            ps.transform.SetParent(null, true);
            ps.Play();

            // 按持续时间与生命周期估算总时长，播完后再销毁
            float duration = ps.main.duration + ps.main.startLifetime.constantMax;
            Destroy(ps.gameObject, Mathf.Max(duration, 1f));
        }
    }

    /// <summary>
    /// Called by the OnDeath patch on the master or in single player. Random.value above
    /// HealthPackDropChance means no drop, so a chance of 1 always drops and 0 almost never does.
    /// </summary>
    public void TryDropHealthPack()
    {
        if (healthPackDrop == null)
            return;

        if (Random.value > Plugin.HealthPackDropChance.Value)
            return;

        // 以敌人中心点为掉落位置（找不到时回退到自身位置）
        Vector3 spawnPosition = _enemy != null && _enemy.CenterTransform != null
            ? _enemy.CenterTransform.position
            : transform.position;

        Quaternion dropRotation = Quaternion.Euler(0f, 90f, 0f);
        if (_healthPackNetworkRef != null)
        {
            // 作为网络对象生成，让所有客户端都能看到
            NetworkPrefabs.SpawnNetworkPrefab(_healthPackNetworkRef, spawnPosition, dropRotation, 0, null);
        }
        else
        {
            // 未注册或找不到 PrefabRef 时回退到本地实例化
            Object.Instantiate(healthPackDrop, spawnPosition, dropRotation);
        }
    }

    /// <summary>
    /// Public entry for the death patch. It goes out to clients like every other witch sound.
    /// </summary>
    public void PlayDeathSound()
    {
        PlayWitchSound(SoundType.Death);
    }
}

/// <summary>
/// For witches, skips UpdateState when the requested state is Throw or ThrowFollowUp, so the base
/// bomb throw never begins and the current state stays. Other states and non-witch throwers run the
/// original.
/// </summary>
[HarmonyPatch(typeof(EnemyBombThrower), "UpdateState")]
internal static class PatchBombThrowerNoThrow
{
    private static bool Prefix(EnemyBombThrower __instance, EnemyBombThrower.State _state)
    {
        if (_state == EnemyBombThrower.State.Throw || _state == EnemyBombThrower.State.ThrowFollowUp)
        {
            if (__instance.GetComponent<WitchBehaviour>() != null)
            {
                return false;
            }
        }
        return true;
    }
}

/// <summary>
/// For witches, the original OnDeath never runs on any client. Only the master or single player
/// drops the pack, plays the death sound and despawns.
/// </summary>
[HarmonyPatch(typeof(EnemyBombThrower), "OnDeath")]
internal static class PatchBombThrowerNoDeathBomb
{
    private static bool Prefix(EnemyBombThrower __instance)
    {
        var witch = __instance.GetComponent<WitchBehaviour>();
        if (witch == null)
        {
            return true;
        }

        if (SemiFunc.IsMasterClientOrSingleplayer())
        {
            witch.TryDropHealthPack();
            witch.PlayDeathSound();
            __instance.enemy.EnemyParent.Despawn();
        }

        return false;
    }
}

/// <summary>
/// Replaces RotationStateSet with ForceFaceTarget only while IsAiming is true. Afterwards the
/// original method runs again.
/// </summary>
[HarmonyPatch(typeof(EnemyBombThrower), "RotationStateSet")]
internal static class PatchWitchAimDuringWindup
{
    private static bool Prefix(EnemyBombThrower __instance)
    {
        var witch = __instance.GetComponent<WitchBehaviour>();
        if (witch == null || !witch.IsAiming)
            return true;

        // 瞄准期间不允许原版赋值直接覆盖朝向：由 WitchBehaviour 主导转身，
        // 并跳过原版方法避免"直接转向目标位置"的 snap（改用 Harmony 热补丁每帧重写目标）
        witch.ForceFaceTarget(__instance);
        return false;
    }
}

/// <summary>
/// Skips BackAwayLogic for witches only during the wind-up freeze. Backing away is still allowed
/// while turning toward the target before it.
/// </summary>
[HarmonyPatch(typeof(EnemyBombThrower), "BackAwayLogic")]
internal static class PatchWitchNoBackAwayDuringWindup
{
    private static bool Prefix(EnemyBombThrower __instance)
    {
        var witch = __instance.GetComponent<WitchBehaviour>();
        return witch == null || !witch.IsThrowWindup;
    }
}

/// <summary>
/// For witches, the whole original OnHurt is skipped, leaving the hurt sound to OnHurtSound.
/// </summary>
[HarmonyPatch(typeof(EnemyBombThrower), "OnHurt")]
internal static class PatchBombThrowerNoHurtSound
{
    private static bool Prefix(EnemyBombThrower __instance)
    {
        if (__instance.GetComponent<WitchBehaviour>() == null)
        {
            return true;
        }

        return false;
    }
}
