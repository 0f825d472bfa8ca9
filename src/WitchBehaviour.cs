/*
 * Drives a potion-throwing witch enemy, and the game logic runs only on the master client or in
 * single-player. Each frame, Update syncs health, runs the delayed despawn and the ambient and
 * footstep timers, and then ticks two independent cooldowns: an attack cooldown that starts
 * ThrowPotionRoutine against an engaged target, and a heal cooldown that calls TryHeal. The throw
 * routine turns the witch through the bomb thrower's rotation target, waits until she faces the
 * player, freezes her, solves a launch velocity and its predicted landing point, shows the landing
 * circle, and spawns the potion after a short warning. Sounds, the landing circle, the drinking
 * visual, the bat swarm and health values reach every client through PunRPC methods, which
 * single-player calls directly. Network prefab refs are cached in static fields so all witches
 * share one registration per prefab.
 */
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using REPOLib.Modules;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Events;

namespace Witch
{
    public sealed class WitchBehaviour : MonoBehaviour
    {
        /// <summary>
        /// Controls whether the witch shows the red/green landing circle after picking a throw target.
        /// </summary>
        private static bool ShowLandingCircle => Plugin.ShowLandingCircle == null || Plugin.ShowLandingCircle.Value;
        /// <summary>
        /// Radius passed to LandingCircle.Create for the marker drawn where the potion is predicted
        /// to land.
        /// </summary>
        public const float LandingRadius = 1.2f;
        /// <summary>
        /// Seconds between showing the landing circle and releasing the potion; the freeze and aim
        /// windows add 0.15 s on top of it.
        /// </summary>
        private const float WarnDuration = 0.5f;
        /// <summary>
        /// Longest time the witch turns toward her target before she gives up the throw.
        /// </summary>
        private const float MaxAimTime = 2.5f;
        [SerializeField] private GameObject potionPrefab;
        [SerializeField] private Transform throwOrigin;
        [SerializeField] private GameObject healPotionPrefab;
        [SerializeField] private Transform healOrigin;
        [SerializeField] private GameObject healthPackDrop;
        [SerializeField] private GameObject batSwarmPrefab;
        /// <summary>
        /// Number of bats spawned by SpawnBatSwarmRPC on each client; each bat gets its own random
        /// direction and speed.
        /// </summary>
        [SerializeField] private int batSwarmCount = 5;
        [SerializeField] private float batLifeTime = 2.5f;
        [SerializeField] private float batSpeedMin = 1.2f;
        [SerializeField] private float batSpeedMax = 2.2f;
        [SerializeField] private Sound soundNotice;
        [SerializeField] private Sound soundAmbient;
        [SerializeField] private Sound soundDeath;
        [SerializeField] private Sound soundDrink;
        [SerializeField] private Sound soundHurt;
        [SerializeField] private Sound soundThrow;

        /// <summary>
        /// Values are cast to int for the PlaySoundRPC call, so the order of members must match on
        /// every client.
        /// </summary>
        private enum SoundType { Notice, Ambient, Death, Drink, Hurt, Throw }

        private Enemy _enemy;
        private EnemyHealth _health;
        private EnemyBombThrower _bombThrower;

        private float _attackTimer;
        private float _healTimer;

        // 环境音计时器
        private float _ambientTimer;

        // 脚步计时器
        private float _footstepTimer;

        // Trigger combat sounds immediately when the witch first notices a target.
        private bool _hasNoticedPlayer;

        // Despawn lifecycle: once the enemy enters the despawn state, parent.Despawn() is deferred
        // by DespawnDelay seconds, and the bat swarm is played when that delayed despawn executes.
        private const float DespawnDelay = 1.17f;
        /// <summary>
        /// True only between the first Despawn-state frame and the end of the delay; leaving the
        /// Despawn state early clears it and cancels the pending despawn.
        /// </summary>
        private bool _despawning;
        private float _despawnTimer;
        /// <summary>
        /// The -1 starting values can never equal real health values, so the first
        /// SyncHealthToClients call always sends an RPC.
        /// </summary>
        private int _lastSyncedHealthMax = -1;
        private int _lastSyncedHealthCurrent = -1;

        /// <summary>
        /// True while the witch is preparing a throw.
        /// </summary>
        internal bool IsAiming => Time.time < _aimingUntil;

        /// <summary>
        /// True while the witch is frozen in place for the throw.
        /// </summary>
        internal bool IsThrowWindup => Time.time < _windupUntil;

        /// <summary>
        /// Time.time until which IsAiming reports true; EndAiming sets it to 0 so IsAiming turns
        /// false at once.
        /// </summary>
        private float _aimingUntil;
        /// <summary>
        /// Player the witch is turning toward; ForceFaceTarget does nothing while this is null.
        /// </summary>
        private PlayerAvatar _aimTarget;
        private float _windupUntil;

        // Reflection cache for EnemyBombThrower.horizontalRotationTarget, used by ForceFaceTarget.
        private static FieldInfo _rotationTargetField;
        /// <summary>
        /// Static so that the missing-field warning is logged once for all witches rather than once
        /// per instance.
        /// </summary>
        private static bool _rotationTargetFieldWarned;

        // REPOLib network prefab refs for the potion and the health pack. When no ref can be
        // obtained, spawning falls back to a local Object.Instantiate.
        private PrefabRef _potionNetworkRef;
        private PrefabRef _healthPackNetworkRef;
        /// <summary>
        /// Static caches filled by GetOrRegisterNetworkPrefab, so every later witch reuses the
        /// first registration instead of registering the prefab again.
        /// </summary>
        private static PrefabRef _cachedPotionNetworkRef;
        private static PrefabRef _cachedHealthPackNetworkRef;

        private PhotonView _photonView;

        private void Start()
        {
            // The Enemy may sit on this object or on a parent; EnemyHealth is taken from the Enemy
            // first and from this object only as a fallback.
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

            // In multiplayer, only the MasterClient should manage health.
            // The health is synced to clients via RPC in Update.
            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                // Only the authority sets max health from config and runs OnSpawn, so clients do
                // not reset health values the master already owns.
                _health.health = Plugin.MaxHealth.Value;
                _health.OnSpawn();
            }
            else if (SemiFunc.IsMultiplayer() && _photonView != null)
            {
                // A late or fresh client asks the master to resend health; the master answers by
                // clearing its sync gate in RequestHealthSyncRPC.
                _photonView.RPC("RequestHealthSyncRPC", RpcTarget.MasterClient);
            }
            // Starting at a full cooldown means the first self-heal can happen only one
            // HealCooldown after spawn.
            _healTimer = Plugin.HealCooldown.Value;

            // Play the hurt sound whenever the enemy takes damage.
            if (_health.onHurt == null) _health.onHurt = new UnityEvent();
            // The matching RemoveListener in OnDestroy keeps a destroyed witch from being called
            // by the health event.
            _health.onHurt.AddListener(OnHurtSound);

            // Debug：列出这个怪下面所有 PTV 的同步状态。
            var ptvs = GetComponentsInChildren<PhotonTransformView>(true);
            // Logs, for each PhotonTransformView under the enemy, whether its private position and
            // rotation models exist and whether its view is owned locally; this only writes to the
            // log.
            foreach (var ptv in ptvs)
            {
                var posField = typeof(PhotonTransformView).GetField("m_PositionModel", BindingFlags.Instance | BindingFlags.NonPublic);
                var rotField = typeof(PhotonTransformView).GetField("m_RotationModel", BindingFlags.Instance | BindingFlags.NonPublic);
                var positionModel = posField != null ? posField.GetValue(ptv) : null;
                var rotationModel = rotField != null ? rotField.GetValue(ptv) : null;
                Plugin.Log?.LogWarning($"[Witch] PTV on '{ptv.gameObject.name}': positionModel={positionModel != null}, rotationModel={rotationModel != null}, photonView={ptv.photonView != null}, isMine={ptv.photonView != null && ptv.photonView.IsMine}");
            }

            // Both refs can be null, and ThrowPotion and TryDropHealthPack then fall back to a
            // local Object.Instantiate.
            _potionNetworkRef = GetOrRegisterNetworkPrefab(potionPrefab, ref _cachedPotionNetworkRef);
            _healthPackNetworkRef = GetOrRegisterNetworkPrefab(healthPackDrop, ref _cachedHealthPackNetworkRef);

            Plugin.Log?.LogInfo($"WitchBehaviour initialized. Health = {_health.health}");
        }

        /// <summary>
        /// Returns a network prefab ref for the prefab, resolved in this order: null for a null
        /// prefab, the cached static ref, an existing registration found by prefab name, or a new
        /// registration. The cache is written through the ref parameter, so it fills the static
        /// field the caller passes in.
        /// </summary>
        private static PrefabRef GetOrRegisterNetworkPrefab(GameObject prefab, ref PrefabRef cachedRef)
        {
            if (prefab == null) return null;
            // A cache hit skips the name lookup, so every witch after the first gets the same ref
            // without calling into NetworkPrefabs.
            if (cachedRef != null) return cachedRef;
            string name = prefab.name;
            // Lookup is by prefab name, so a different prefab registered under the same name is
            // returned in place of this one.
            if (NetworkPrefabs.HasNetworkPrefab(name))
            {
                cachedRef = NetworkPrefabs.GetNetworkPrefabRef(name);
                return cachedRef;
            }
            var reg = NetworkPrefabs.RegisterNetworkPrefab(prefab);
            // A failed registration leaves the cache empty, so the next witch that starts tries to
            // register again.
            if (reg != null) cachedRef = reg;
            return reg;
        }

        /// <summary>
        /// Unhooks the hurt-sound listener added in Start, because the EnemyHealth component can
        /// outlive this behaviour.
        /// </summary>
        private void OnDestroy()
        {
            if (_health != null && _health.onHurt != null)
                _health.onHurt.RemoveListener(OnHurtSound);
        }

        private void Update()
        {
            // Clients never run the witch's logic; they only receive its effects through the
            // PunRPC methods below.
            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                return;
            }

            if (_enemy == null || _health == null)
            {
                return;
            }

            // These four run before the stun check, so health sync, despawn, ambient sound and
            // footsteps keep working while the witch is stunned.
            SyncHealthToClients();
            UpdateDespawn();
            UpdateAmbient();
            UpdateFootsteps();

            // A stun resets the heal timer and skips attacking, so the witch cannot heal until a
            // full HealCooldown after the stun ends.
            if (_enemy.IsStunned())
            {
                _healTimer = Plugin.HealCooldown.Value;
                return;
            }

            if (_attackTimer > 0f)
            {
                _attackTimer -= Time.deltaTime;
            }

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
                    // The cooldown starts when aiming begins, not when the potion leaves, so an
                    // aim of up to 2.5 s plus the 0.65 s warning uses up part of AttackCooldown.
                    // The routine may shorten it to 0.5 s on a facing timeout.
                    _attackTimer = Plugin.AttackCooldown.Value;
                    StartCoroutine(ThrowPotionRoutine(target));
                }
            }

            // The heal timer runs whether or not the witch is attacking, so heals can happen in
            // the middle of a throw.
            _healTimer -= Time.deltaTime;
            if (_healTimer <= 0f)
            {
                _healTimer = Plugin.HealCooldown.Value;
                // The timer resets even at full health, so a heal can happen at most once per
                // HealCooldown and never sooner after she is damaged.
                if (_health.healthCurrent < Plugin.MaxHealth.Value)
                {
                    TryHeal();
                }
            }
        }

        /// <summary>
        /// When the enemy enters the despawn state, delay parent.Despawn() by DespawnDelay
        /// seconds and play the vanish bats when it finally runs.
        /// </summary>
        private void UpdateDespawn()
        {
            // Any frame outside the Despawn state cancels a pending despawn, so a brief Despawn
            // state that ends before DespawnDelay never despawns the witch.
            if (_enemy.CurrentState != EnemyState.Despawn)
            {
                if (_despawning)
                {
                    _despawning = false;
                    _despawnTimer = 0f;
                }
                return;
            }

            var parent = _enemy.EnemyParent;
            if (parent == null) return;

            // The first Despawn frame only arms the timer. With DespawnDelay 1.17, the bats and
            // Despawn() run on the first frame at least 1.17 s later.
            if (!_despawning)
            {
                _despawning = true;
                _despawnTimer = DespawnDelay;
                return;
            }

            _despawnTimer -= Time.deltaTime;
            if (_despawnTimer > 0f) return;

            _despawning = false;
            // If the parent was already despawned by other code during the delay, nothing more
            // happens here.
            if (!parent.Spawned) return;
            // Witches killed by damage don't vanish here.
            if (_health.healthCurrent > 0)
            {
                PlayVanishBats();
                parent.Despawn();
            }
        }

        /// <summary>
        /// Every 4-7 seconds the witch plays her ambient sound.
        /// </summary>
        private void UpdateAmbient()
        {
            if (soundAmbient == null) return;
            // The timer starts at 0, so the first ambient sound plays on the master's first
            // Update; later ones come 4 to 7 s apart.
            _ambientTimer -= Time.deltaTime;
            if (_ambientTimer <= 0f)
            {
                // Random.Range with floats includes both ends, so every gap lies between 4 and 7
                // seconds.
                _ambientTimer = Random.Range(4f, 7f);
                PlayWitchSound(SoundType.Ambient);
            }
        }

        /// <summary>
        /// While moving, play boot footsteps every 0.35-0.5s.
        /// </summary>
        private void UpdateFootsteps()
        {
            if (_bombThrower == null || _bombThrower.anim == null) return;

            // Only trigger when the enemy is actually moving fast (charging / running).
            bool isMovingFast = _enemy.Rigidbody != null && _enemy.Rigidbody.rb != null &&
                                _enemy.Rigidbody.rb.velocity.magnitude > 0.5f;
            // The footstep timer freezes while the witch is slower than 0.5 m/s, so the countdown
            // resumes where it stopped once she moves again.
            if (!isMovingFast) return;

            // Starting at 0, the first step sounds on the first fast frame, and the next ones
            // follow every 0.35 to 0.5 s.
            _footstepTimer -= Time.deltaTime;
            if (_footstepTimer <= 0f)
            {
                _footstepTimer = Random.Range(0.35f, 0.5f);
                if (_bombThrower.anim.soundFootstepBootLight != null)
                {
                    _bombThrower.anim.soundFootstepBootLight.Play(transform.position, 1f, 1f, 1f, 1f);
                }
            }
        }

        private void OnHurtSound()
        {
            PlayWitchSound(SoundType.Hurt);
        }

        private void PlayWitchSound(SoundType type)
        {
            // RpcTarget.All includes the sender, so the master hears the sound through the RPC as
            // well and must not also call PlaySoundRPC directly.
            if (SemiFunc.IsMultiplayer() && _photonView != null)
                _photonView.RPC("PlaySoundRPC", RpcTarget.All, (int)type);
            else
                PlaySoundRPC((int)type);
        }

        [PunRPC]
        public void PlaySoundRPC(int type)
        {
            // An int that matches no SoundType falls through the switch and plays nothing; a sound
            // field left empty is skipped by the null-conditional call.
            var kind = (SoundType)type;

            switch (kind)
            {
                case SoundType.Notice:
                    soundNotice?.Play(transform.position, 1f, 1f, 1f, 1f);
                    break;
                case SoundType.Ambient:
                    soundAmbient?.Play(transform.position, 1f, 1f, 1f, 1f);
                    break;
                case SoundType.Death:
                    soundDeath?.Play(transform.position, 1f, 1f, 1f, 1f);
                    break;
                case SoundType.Drink:
                    soundDrink?.Play(transform.position, 1f, 1f, 1f, 1f);
                    break;
                case SoundType.Hurt:
                    soundHurt?.Play(transform.position, 1f, 1f, 1f, 1f);
                    break;
                case SoundType.Throw:
                    soundThrow?.Play(transform.position, 1f, 1f, 1f, 1f);
                    break;
            }
        }

        private static readonly Color LandingDamageColor = new(1f, 0.35f, 0.35f, 1f);
        private static readonly Color LandingPoisonColor = new(0.45f, 0.85f, 0.45f, 1f);

        [PunRPC]
        public void ShowLandingCircleRPC(Vector3 pos, int type)
        {
            // Each client reads its own config, so one player can hide the circles without
            // affecting anyone else.
            if (!ShowLandingCircle) return;
            // Any type value other than Damage gets the green poison color.
            var color = type == (int)WitchPotionProjectile.PotionType.Damage ? LandingDamageColor : LandingPoisonColor;
            LandingCircle.Create(pos, LandingRadius, color, 2.5f);
        }

        private IEnumerator ThrowPotionRoutine(PlayerAvatar target)
        {
            // BeginAiming sets the rotation target once here; the loop below only waits for the
            // body to turn, for at most 2.5 s.
            BeginAiming(target, MaxAimTime);

            float waited = 0f;
            // The target is checked each frame, so a target that dies, leaves combat states or
            // becomes blocked from view cancels the throw at once.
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

            // 超时后朝向依然没摆正就放弃本次投掷，稍后重试。
            if (!IsFacingTarget(target))
            {
                Plugin.Log?.LogInfo($"[Witch] 面向超时（{MaxAimTime}s 内没转过来），放弃本次投掷");
                EndAiming();
                // After a facing timeout the next attempt comes 0.5 s later instead of after a
                // full AttackCooldown.
                _attackTimer = 0.5f;
                yield break;
            }

            if (!IsThrowTargetValid(target))
            {
                EndAiming();
                yield break;
            }

            // Example: PoisonChance 0.3 gives a poison potion when Random.value is below 0.3,
            // about 30% of throws, and a damage potion otherwise.
            var potionType = Random.value < Plugin.PoisonChance.Value
                ? WitchPotionProjectile.PotionType.Poison
                : WitchPotionProjectile.PotionType.Damage;

            // 先显示落点圈，等 WarnDuration 秒让玩家看清落点，再扔出去。
            // Both the aim window and the freeze are extended to 0.65 s from now, covering the 0.5
            // s warning plus 0.15 s after the release.
            _aimingUntil = Time.time + WarnDuration + 0.15f;
            FreezeForThrow(WarnDuration + 0.15f);

            // The start point, velocity and landing spot are fixed here, before the warning, so
            // the potion follows exactly the arc the circle marks even if the player moves during
            // the wait.
            Vector3 startPos = ThrowOriginPosition();
            Vector3 velocity = CalculateThrowVelocity(startPos, target.transform.position);
            Vector3 landing = CalculateLandingPoint(startPos, velocity);

            // The circle is created on every client, so all players see the same predicted landing
            // point.
            if (SemiFunc.IsMultiplayer() && _photonView != null)
                _photonView.RPC("ShowLandingCircleRPC", RpcTarget.All, landing, (int)potionType);
            else
                ShowLandingCircleRPC(landing, (int)potionType);

            // A coroutine stopped here leaves the witch frozen only until _windupUntil runs out,
            // because FreezeForThrow gave the NavMeshAgent stop a fixed duration.
            yield return new WaitForSeconds(WarnDuration);

            if (!IsThrowTargetValid(target))
            {
                EndAiming();
                yield break;
            }

            // The startPos captured before the wait is still correct because the witch was frozen
            // in place for that time.
            ThrowPotion(startPos, velocity, potionType);

            EndAiming();
        }

        /// <summary>
        /// Locks the witch in place (NavMesh stop) for the given duration.
        /// </summary>
        private void FreezeForThrow(float duration)
        {
            // IsThrowWindup reads this timestamp, and the agent stop lasts the same duration, so
            // both end together.
            _windupUntil = Time.time + duration;
            if (_enemy != null && _enemy.NavMeshAgent != null)
            {
                _enemy.NavMeshAgent.Stop(duration);
            }
        }

        /// <summary>
        /// Computes the potion's spawn position using the throwOrigin child transform
        /// (defined in the witch prefab). Falls back to a hardcoded offset if the
        /// throwOrigin transform is missing.
        /// </summary>
        private Vector3 ThrowOriginPosition()
        {
            if (throwOrigin != null)
            {
                return throwOrigin.position;
            }
            // Without throwOrigin, the potion starts 1.5 m above the witch's root.
            return transform.position + Vector3.up * 1.5f;
        }

        /// <summary>
        /// True if the witch is allowed to keep throwing. Couples to stun state and engagement.
        /// </summary>
        private bool IsThrowTargetValid(PlayerAvatar target)
        {
            // A stunned witch drops the throw even while the target is still engaged.
            if (_enemy == null || _enemy.IsStunned()) return false;
            return IsEngaged(target);
        }

        /// <summary>
        /// True if the witch should currently be attacking this target: the target is alive,
        /// the bomb thrower is in one of its combat states and its vision is not blocked.
        /// </summary>
        private bool IsEngaged(PlayerAvatar target)
        {
            if (target == null || target.deadSet || target.isDisabled) return false;
            if (_enemy == null) return false;
            if (_enemy.CurrentState == EnemyState.Despawn) return false;
            // Without a bomb thrower, any living and enabled target counts as engaged, with no
            // state or vision check.
            if (_bombThrower == null) return true;

            // Only the combat-related bomb thrower states allow a throw.
            int state = (int)_bombThrower.currentState;
            // Only integer state values 4 to 9 inclusive pass; any other value refuses the throw.
            if (state < 4 || state > 9) return false;

            // With no vision transform the blocked-vision check is skipped and the target counts
            // as visible.
            if (_enemy.Vision == null || _enemy.Vision.VisionTransform == null)
                return true;

            return !_bombThrower.VisionBlocked();
        }

        /// <summary>
        /// Records the aim target and turns the bomb thrower toward it.
        /// </summary>
        private void BeginAiming(PlayerAvatar target, float duration)
        {
            _aimTarget = target;
            _aimingUntil = Time.time + duration;
            ForceFaceTarget(_bombThrower);
        }

        private void EndAiming()
        {
            _aimTarget = null;
            _aimingUntil = 0f;
        }

        /// <summary>
        /// Force the witch to face the target by setting BombThrower's horizontalRotationTarget
        /// and tightening its rotation spring.
        /// </summary>
        internal void ForceFaceTarget(EnemyBombThrower bt)
        {
            // Returns early when called outside an aim, because BeginAiming is what sets
            // _aimTarget.
            if (bt == null || _aimTarget == null) return;

            // The field lookup is cached statically after the first success; when it fails, the
            // lookup is repeated on the next call.
            if (_rotationTargetField == null)
                _rotationTargetField = typeof(EnemyBombThrower).GetField("horizontalRotationTarget", BindingFlags.Instance | BindingFlags.NonPublic);

            if (_rotationTargetField == null)
            {
                if (!_rotationTargetFieldWarned)
                {
                    _rotationTargetFieldWarned = true;
                    Plugin.Log?.LogWarning("[Witch] 取不到 EnemyBombThrower.horizontalRotationTarget，无法接管瞄准朝向，会退回原版转向（可能出现『先扔后转身』）。");
                }
                return;
            }

            // Measures from the enemy's Rigidbody transform when it exists, because that object is
            // the one the rotation spring turns.
            Vector3 selfPos = bt.enemy != null && bt.enemy.Rigidbody != null
                ? bt.enemy.Rigidbody.transform.position
                : bt.transform.position;

            Vector3 toTarget = _aimTarget.transform.position - selfPos;
            toTarget.y = 0f;
            // Targets within 1 cm horizontally are skipped, since LookRotation on a near-zero
            // vector gives no usable direction.
            if (toTarget.sqrMagnitude < 0.0001f) return;

            Quaternion targetRot = Quaternion.LookRotation(toTarget);
            // Clearing pitch and roll keeps the target rotation a pure yaw, so the witch turns
            // without tilting.
            targetRot.eulerAngles = new Vector3(0f, targetRot.eulerAngles.y, 0f);
            _rotationTargetField.SetValue(bt, targetRot);

            // 抬高转向弹簧的速度，保证转身够快。
            if (bt.horizontalRotationSpring != null)
            {
                // These spring values are written on every call and are not restored afterwards,
                // so the quicker turning stays on this bomb thrower.
                bt.horizontalRotationSpring.speed = 8f;
                bt.horizontalRotationSpring.damping = 0.7f;
            }
        }

        /// <summary>
        /// True when the witch's body is visually within ±25° of the target's direction.
        /// Project XZ plane.
        /// </summary>
        private bool IsFacingTarget(PlayerAvatar target)
        {
            if (target == null) return false;
            // Uses this object's transform rather than the Rigidbody position used by
            // ForceFaceTarget, so the check follows what the player actually sees.
            Vector3 toTarget = target.transform.position - transform.position;
            toTarget.y = 0f;
            // A target closer than 0.1 m horizontally always counts as faced, which avoids an
            // angle taken against a near-zero vector.
            if (toTarget.sqrMagnitude < 0.01f) return true;
            return Vector3.Angle(transform.forward, toTarget) <= 25f;
        }

        /// <summary>
        /// Plain throw. 单机 = 直接 Instantiate 后本地 Launch；
        /// 联机 = 走 REPOLib 注册的 prefab 网络生成，类型和速度作为实例化数据传过去，本地不再 Launch。
        /// </summary>
        private void ThrowPotion(Vector3 startPos, Vector3 velocity, WitchPotionProjectile.PotionType type)
        {
            if (potionPrefab == null)
            {
                Plugin.Log?.LogWarning("WitchBehaviour.potionPrefab is not assigned.");
                return;
            }

            // The rotation uses only the horizontal part of the velocity, so a straight-up throw
            // falls back to Quaternion.identity.
            Vector3 flatVelocity = velocity;
            flatVelocity.y = 0f;
            Quaternion orientation = flatVelocity.sqrMagnitude > 0.01f ? Quaternion.LookRotation(flatVelocity) : Quaternion.identity;
            // The extra 90° yaw turns the model sideways relative to the flight direction.
            Quaternion rot = orientation * Quaternion.Euler(0f, 90f, 0f);

            // Instantiation data holds the potion type as an int and the launch velocity, in that
            // order, for the receiver of a network spawn.
            object[] data = { (int)type, velocity };

            // Uses a network spawn when a ref was obtained in Start, and a local instance
            // otherwise.
            GameObject potion = _potionNetworkRef != null
                ? NetworkPrefabs.SpawnNetworkPrefab(_potionNetworkRef, startPos, rot, 0, data)
                : Object.Instantiate(potionPrefab, startPos, rot);

            if (potion == null)
            {
                Plugin.Log?.LogWarning("[Witch] Failed to spawn potion.");
                return;
            }

            var projectile = potion.GetComponentInChildren<WitchPotionProjectile>();
            if (projectile == null)
            {
                Plugin.Log?.LogWarning("potionPrefab is missing WitchPotionProjectile component.");
                Object.Destroy(potion);
                return;
            }

            // Host and type are set on the instance spawned here; in single-player that is the
            // only instance.
            projectile.enemyHost = _enemy;
            projectile.potionType = type;
            PlayWitchSound(SoundType.Throw);

            // Only single-player launches locally; in multiplayer the velocity travels in the
            // instantiation data instead.
            if (!SemiFunc.IsMultiplayer())
            {
                projectile.Launch(velocity);
            }
        }

        // 以 0.04s 步长（最多 250 步 = 10 秒）模拟速度 + 重力的抛物线，
        // 每步对这一段做 Raycast；打中障碍物时返回这一段的起点作为落点。
        private Vector3 CalculateLandingPoint(Vector3 start, Vector3 velocity)
        {
            // Position and velocity are stepped by semi-implicit Euler: velocity gets gravity
            // first, then moves the point. Physics.gravity.y is negative, so v.y falls each step.
            Vector3 p = start;
            Vector3 v = velocity;
            float gravity = Physics.gravity.y;
            float step = 0.04f;

            LayerMask mask = LayerMask.GetMask(
                "Default",
                "PhysGrabObject",
                "PhysGrabObjectCart",
                "PhysGrabObjectHinge",
                "StaticGrabObject"
            );

            // 250 steps of 0.04 s simulate at most 10 s of flight; a path that hits nothing
            // returns the last simulated point.
            for (int i = 0; i < 250; i++)
            {
                Vector3 next = p;
                v.y += gravity * step;
                next += v * step;

                Vector3 segment = next - p;
                float segmentDist = segment.magnitude;
                if (segmentDist > 0.001f)
                {
                    if (Physics.Raycast(p, segment.normalized, segmentDist, mask))
                    {
                        // The returned point is the segment start, so the marked spot sits up to
                        // one step, or |v|·0.04 m, short of the real hit.
                        return p;
                    }
                }

                p = next;
            }

            // Reached only when no raycast hit anything within 10 s of flight.
            return p;
        }

        /// <summary>
        /// Standard projectile formula: solves a parabola that lands at the target.
        /// </summary>
        private Vector3 CalculateThrowVelocity(Vector3 start, Vector3 target)
        {
            // Height is the vertical rise from start to target; the horizontal distance is solved
            // separately on the flattened vector.
            Vector3 delta = target - start;
            float height = delta.y;
            delta.y = 0f;
            float distance = delta.magnitude;
            // A target within 0.1 m horizontally is thrown straight up at full ThrowSpeed.
            if (distance < 0.1f)
            {
                return Vector3.up * Plugin.ThrowSpeed.Value;
            }

            Vector3 direction = delta / distance;
            float gravity = Mathf.Abs(Physics.gravity.y);
            float speed = Plugin.ThrowSpeed.Value;
            // k is g·d²/(2v²); tan θ then solves k·tan²θ − d·tan θ + (h + k) = 0. Example: v 10, d
            // 5, h 0 gives k ≈ 1.226 and discriminant ≈ 18.99.
            float k = gravity * distance * distance / (2f * speed * speed);
            float discriminant = distance * distance - 4f * k * (height + k);

            float tanAngle;
            if (discriminant < 0f)
            {
                // Out of range: throw at 45°.
                tanAngle = 1f;
            }
            else
            {
                // Taking the minus root picks the flatter of the two arcs. Continuing the example,
                // tan θ ≈ (5 − 4.357) / 2.4525 ≈ 0.262, about 14.7°. With d 20 the discriminant
                // goes negative and the 45° branch is used.
                tanAngle = (distance - Mathf.Sqrt(discriminant)) / (2f * k);
                if (tanAngle < 0f) tanAngle = 0f;
            }

            // Builds cos and sin from tan so that the speed stays exactly ThrowSpeed. The example
            // gives about 9.67 m/s horizontal and 2.54 m/s vertical, landing about 0.52 s later at
            // height 0.
            float cos = 1f / Mathf.Sqrt(1f + tanAngle * tanAngle);
            float sin = tanAngle * cos;
            Vector3 result = direction * (speed * cos);
            result.y = speed * sin;
            return result;
        }

        private PlayerAvatar FindNearestTarget()
        {
            // With a bomb thrower, only its own playerTarget is considered, and it must be within
            // AttackRange.
            if (_bombThrower != null)
            {
                var bombTarget = _bombThrower.playerTarget;
                if (bombTarget != null && !bombTarget.isDisabled && !bombTarget.deadSet && bombTarget.playerHealth != null)
                {
                    float dist = Vector3.Distance(transform.position, bombTarget.transform.position);
                    if (dist <= Plugin.AttackRange.Value)
                    {
                        return bombTarget;
                    }
                }
                // An invalid or distant bomb thrower target gives null; the player list is never
                // used as a fallback in that case.
                return null;
            }

            PlayerAvatar best = null;
            float bestDist = Plugin.AttackRange.Value;

            // Starting bestDist at AttackRange means players beyond range are never chosen. With
            // <=, the later player in the list wins a tie.
            foreach (var player in GameDirector.instance.PlayerList)
            {
                if (player == null || player.isDisabled || player.deadSet || player.playerHealth == null)
                {
                    continue;
                }

                float dist = Vector3.Distance(transform.position, player.transform.position);
                if (dist <= bestDist)
                {
                    bestDist = dist;
                    best = player;
                }
            }

            return best;
        }

        private void TryHeal()
        {
            // Healing is capped at the missing amount. Example: MaxHealth 100, current 90,
            // HealAmount 25 gives a heal of 10.
            int missing = Plugin.MaxHealth.Value - _health.healthCurrent;
            int healAmount = Mathf.Min(Plugin.HealAmount.Value, missing);
            if (healAmount <= 0)
            {
                return;
            }

            // Only the master heals; the new value reaches clients through SyncHealthToClients on
            // a later Update.
            _health.Heal(healAmount);

            SpawnHealPotionVisual();
            PlayWitchSound(SoundType.Drink);

            Plugin.Log?.LogInfo($"[Witch] Healed {healAmount}, current = {_health.healthCurrent}");
        }

        /// <summary>
        /// Plays a temporary drinking potion visual on the witch.
        /// Falls back to the throw potion prefab when no heal potion prefab is set.
        /// </summary>
        private void SpawnHealPotionVisual()
        {
            Plugin.Log?.LogWarning($"[Witch] SpawnHealPotionVisual, mp={SemiFunc.IsMultiplayer()}, pv={(_photonView != null)}");
            // Sent to all, including the master, so every client attaches its own local drinking
            // visual.
            if (SemiFunc.IsMultiplayer() && _photonView != null)
                _photonView.RPC("SpawnHealPotionVisualRPC", RpcTarget.All);
            else
                SpawnHealPotionVisualRPC();
        }

        private void SpawnHealPotionVisualLocal()
        {
            var prefab = healPotionPrefab != null
                ? healPotionPrefab
                : potionPrefab;

            Plugin.Log?.LogWarning($"[Witch] SpawnHealPotionVisualLocal, healPrefab={healPotionPrefab != null}, potionPrefab={potionPrefab != null}");
            if (prefab == null)
            {
                return;
            }

            // Attach to healOrigin child transform (cup in the witch's hand).
            Transform healParent = healOrigin != null ? healOrigin : transform;
            // Attached to healOrigin, the visual sits at its origin; attached to the root, it sits
            // 1.2 m up and 0.6 m forward.
            Vector3 healPos = healOrigin != null ? Vector3.zero : new Vector3(0f, 1.2f, 0.6f);

            // Parent to the witch's cup/hand so it moves with the witch.
            var visual = Object.Instantiate(prefab, healParent);

            Plugin.Log?.LogWarning($"[Witch] SpawnHealPotionVisualLocal: visual={(visual != null ? "OK" : "NULL")}, prefab={prefab.name}, parent={healParent.name}, isClient={!SemiFunc.IsMasterClientOrSingleplayer()}");
            visual.transform.localPosition = healPos;
            visual.transform.localRotation = Quaternion.Euler(0f, 90f, 0f);

            // Disable physics and movement — it's just a cosmetic drink effect.
            var rb = visual.GetComponentInChildren<Rigidbody>();
            // The copy is made kinematic and its projectile script disabled, so the cosmetic
            // potion neither falls nor launches.
            if (rb != null) rb.isKinematic = true;
            var proj = visual.GetComponentInChildren<WitchPotionProjectile>();
            if (proj != null) proj.enabled = false;

            PlayHealPotionParticles(visual);
            // The particle systems were detached just before this, so destroying the visual after
            // 1 s does not cut their playback short.
            Object.Destroy(visual, 1f);
        }

        [PunRPC]
        public void SpawnHealPotionVisualRPC()
        {
            Plugin.Log?.LogWarning("[Witch] SpawnHealPotionVisualRPC received (client)");
            SpawnHealPotionVisualLocal();
        }

        /// <summary>
        /// Play Unity particle systems stored on the potion prefab.
        /// Detached from the potion so they keep playing after it is destroyed.
        /// </summary>
        private void PlayHealPotionParticles(GameObject visual)
        {
            var systems = visual.GetComponentsInChildren<ParticleSystem>(true);
            foreach (var ps in systems)
            {
                if (ps == null)
                {
                    continue;
                }

                // Keeping the world position while unparenting leaves the particles where the
                // potion was, unaffected by its later destruction.
                ps.transform.SetParent(null, true);
                ps.Play();

                // Destroy after its particles have finished.
                float dur = ps.main.duration + ps.main.startLifetime.constantMax;
                // Lifetime is duration plus the longest start lifetime, with a floor of 1 s.
                // Example: duration 1 and a maximum start lifetime of 2 give 3 s.
                Object.Destroy(ps.gameObject, Mathf.Max(dur, 1f));
            }
        }

        /// <summary>
        /// Roll the HealthPackDrop chance. If hit, spawn a health pack at the witch's center.
        /// </summary>
        public void TryDropHealthPack()
        {
            if (healthPackDrop == null) return;
            // Example: HealthPackDropChance 0.25 drops a pack when Random.value is 0.25 or less,
            // and skips it otherwise.
            if (Random.value > Plugin.HealthPackDropChance.Value) return;

            Vector3 spawnPos = _enemy != null && _enemy.CenterTransform != null
                ? _enemy.CenterTransform.position
                : transform.position;

            Quaternion rot = Quaternion.Euler(0f, 90f, 0f);

            // A network spawn gives every client the pack; the Instantiate fallback creates it
            // only on the machine that calls this.
            if (_healthPackNetworkRef != null)
                NetworkPrefabs.SpawnNetworkPrefab(_healthPackNetworkRef, spawnPos, rot, 0, null);
            else
                Object.Instantiate(healthPackDrop, spawnPos, rot);
        }

        /// <summary>
        /// Play the death sound.
        /// </summary>
        public void PlayDeathSound()
        {
            PlayWitchSound(SoundType.Death);
        }

        /// <summary>
        /// Play the vanishing bat swarm from this witch.
        /// </summary>
        public void PlayVanishBats()
        {
            if (batSwarmPrefab == null) return;

            // Without a CenterTransform, the swarm starts 1.2 m above the witch's root.
            Vector3 swarmPos = _enemy != null && _enemy.CenterTransform != null
                ? _enemy.CenterTransform.position
                : transform.position + Vector3.up * 1.2f;

            // Only the position is sent, so every client spawns the swarm at the same spot but
            // rolls its own random bat paths.
            if (SemiFunc.IsMultiplayer() && _photonView != null)
                _photonView.RPC("SpawnBatSwarmRPC", RpcTarget.All, swarmPos);
            else
                SpawnBatSwarmRPC(swarmPos);
        }

        [PunRPC]
        public void SpawnBatSwarmRPC(Vector3 position)
        {
            if (batSwarmPrefab == null) return;

            for (int i = 0; i < batSwarmCount; i++)
            {
                // Each bat gets a random yaw, a horizontal speed between batSpeedMin and
                // batSpeedMax, an upward push of 0.3 to 0.9, and a start point within 0.35 m of
                // the center.
                Vector3 dir = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) * Vector3.forward;
                Vector3 vel = dir * Random.Range(batSpeedMin, batSpeedMax) + Vector3.up * Random.Range(0.3f, 0.9f);
                Vector3 spawnPosition = position + Random.insideUnitSphere * 0.35f;

                // Bats are plain local instances, not network objects, so each client owns and
                // destroys only its own.
                GameObject batObj = Object.Instantiate(batSwarmPrefab, spawnPosition, Quaternion.identity);
                var bat = batObj.GetComponent<WitchBat>() ?? batObj.GetComponentInChildren<WitchBat>();
                if (bat != null)
                {
                    bat.Initialize(vel, batLifeTime);
                }
            }
        }

        private void SyncHealthToClients()
        {
            if (_photonView == null || !SemiFunc.IsMultiplayer()) return;
            // Sends only when max or current health changed since the last send, so an unchanged
            // witch sends nothing.
            if (_lastSyncedHealthMax == _health.health && _lastSyncedHealthCurrent == _health.healthCurrent) return;

            _lastSyncedHealthMax = _health.health;
            _lastSyncedHealthCurrent = _health.healthCurrent;
            // Others excludes the master, which already holds the authoritative values.
            _photonView.RPC("SyncHealthRPC", RpcTarget.Others, _health.health, _health.healthCurrent);
        }

        [PunRPC]
        public void SyncHealthRPC(int maxHealth, int currentHealth)
        {
            if (_health == null) return;
            // Clients overwrite both fields directly rather than going through Heal or damage
            // calls, so no client-side health events are raised by this.
            _health.health = maxHealth;
            _health.healthCurrent = currentHealth;
        }

        [PunRPC]
        public void RequestHealthSyncRPC(PhotonMessageInfo info = default)
        {
            // When a client asks for health sync, reset the sync gate
            // so the current values get sent on the next Update.
            _lastSyncedHealthMax = -1;
            _lastSyncedHealthCurrent = -1;
        }
    }
}
