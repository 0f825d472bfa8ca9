/*
 * A thrown potion whose outcome is decided only on the master or in singleplayer. FixedUpdate
 * watches for contact, and Explode resolves the players, enemies and balloons in range, then
 * destroys the object for everyone. Other clients receive the potion type and launch velocity at
 * spawn and follow the master's streamed position with a kinematic rigidbody. They learn of sound,
 * particles and poison components through RPCs the master sends from Explode. The exploded flag is
 * shared by both paths and keeps every effect from running twice.
 */
using Photon.Pun;
using System.Collections.Generic;
using UnityEngine;

namespace Witch
{
    // Lobbed by the Witch. On any contact, detonates: area-of-effect damages nearby players
    // and pops nearby party balloons. Damage potions deal massive burst damage; poison
    // potions apply a debuff that damages slowly until a skull threshold or timeout.
    public class WitchPotionProjectile : MonoBehaviour, IPunInstantiateMagicCallback, IPunObservable
    {
        public enum PotionType { Damage, Poison }

        public PotionType potionType = PotionType.Damage;
        public int damage = 50;
        public int enemyDamage = 25;
        public int poisonDamagePerSecond = 4;
        public float poisonDuration = 20f;
        /// <summary>
        /// Health at or below this value ends poison on both players and enemies; the three poison
        /// values go to the local debuffs and to the RPCs alike.
        /// </summary>
        public float poisonStopThreshold = 4f;
        public float hitRadius = 1.2f;
        public float collisionRadius = 0.4f;
        public float balloonPopRadius = 1.5f;

        /// <summary>
        /// The throwing enemy. Its colliders are ignored for contact and damage, and its index is
        /// passed with player damage; when it is null, those collider filters are skipped.
        /// </summary>
        public Enemy enemyHost;
        public Sound breakSound;
        public Material poisonParticlesMaterial;

        /// <summary>
        /// Only ever set to true, either locally by Explode or from the master's stream, so a
        /// potion cannot explode twice.
        /// </summary>
        private bool exploded = false;

        private static readonly Color DamageColor = new Color(0.6588f, 0.3961f, 0.4157f);
        private static readonly Color PoisonColor = new Color(0.529f, 0.639f, 0.388f);

        private Rigidbody _rb;
        private bool _remotePhysicsStarted;
        private Vector3 _remotePosition;
        private Vector3 _remoteVelocity;
        private double _remoteTimestamp;

        /// <summary>
        /// The rigidbody may sit on a child object and is the part physics moves, so its position
        /// is preferred over this transform's.
        /// </summary>
        private Vector3 Position => _rb ? _rb.position : transform.position;

        private void Awake()
        {
            _rb = GetComponentInChildren<Rigidbody>();
            _remotePosition = Position;
        }

        // The master sends position, velocity and exploded state; remote clients make their
        // rigidbody kinematic and follow the received values.
        public void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info)
        {
            // Write and read order must match: position, velocity, then the exploded flag.
            // Changing one side without the other misreads the stream.
            if (stream.IsWriting)
            {
                stream.SendNext(Position);
                stream.SendNext(_rb != null ? _rb.velocity : Vector3.zero);
                stream.SendNext(exploded);
            }
            else
            {
                _remotePosition = (Vector3)stream.ReceiveNext();
                _remoteVelocity = (Vector3)stream.ReceiveNext();
                bool remoteExploded = (bool)stream.ReceiveNext();
                if (remoteExploded && !exploded) exploded = true;

                _remoteTimestamp = PhotonNetwork.Time;
                _remotePhysicsStarted = true;

                // Kinematic stops local gravity and collisions from fighting the streamed values.
                // The position snaps to each packet, and Update smooths between packets.
                if (_rb != null)
                {
                    _rb.isKinematic = true;
                    _rb.position = _remotePosition;
                }
            }
        }

        private void Update()
        {
            if (exploded || SemiFunc.IsMasterClientOrSingleplayer() || !_remotePhysicsStarted || _rb == null) return;
            // Extrapolates from the last packet by its age, capped at 0.1 s. A packet 0.04 s old
            // with velocity (0, -5, 0) aims 0.2 units below the received position, and each frame
            // closes 75% of the remaining gap.
            float extrapolation = Mathf.Clamp((float)(PhotonNetwork.Time - _remoteTimestamp), 0f, 0.1f);
            Vector3 target = _remotePosition + _remoteVelocity * extrapolation;
            _rb.position = Vector3.Lerp(_rb.position, target, 0.75f);
        }

        public void Launch(Vector3 velocity)
        {
            Rigidbody rb = GetComponentInChildren<Rigidbody>();
            if (rb != null)
            {
                rb.useGravity = true;
                rb.isKinematic = false;
                rb.velocity = velocity;
            }

            ApplyColor();
        }

        // Spawn handoff: instantiation data is [PotionType, launchVelocity]. Color + launch
        // base off that so the remote clients match the master's projectile.
        public void OnPhotonInstantiate(PhotonMessageInfo info)
        {
            // Runs on every client, the creator included. data[0] must be a boxed int cast to
            // PotionType and data[1] a Vector3; without data the potion keeps its default type and
            // is coloured but never launched.
            object[] data = info.photonView != null ? info.photonView.InstantiationData : null;
            if (data != null && data.Length >= 1)
                potionType = (PotionType)(int)data[0];
            ApplyColor();
            if (data != null && data.Length >= 2 && data[1] is Vector3 launchVelocity)
                Launch(launchVelocity);
        }

        private void ApplyColor()
        {
            // Recolor the bottle's materials so it reads with the potion's color —
            // red for damage, green for poison.
            Color c = potionType == PotionType.Damage ? DamageColor : PoisonColor;
            // Renderer.material returns a per-renderer copy, so only this bottle is tinted and
            // shared assets stay untouched. Renderers with no shared material are skipped, so no
            // copy is made for them.
            Renderer[] bottles = GetComponentsInChildren<Renderer>();
            foreach (Renderer r in bottles)
            {
                if (r.sharedMaterial == null) continue;
                Material m = r.material;
                // Both the _BaseColor and _Color property names are tried, so whichever one the
                // shader has gets set.
                if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
                if (m.HasProperty("_Color")) m.SetColor("_Color", c);
                if (m.HasProperty("_EmissionColor"))
                {
                    m.EnableKeyword("_EMISSION");
                    // Doubling pushes the emission past 1 for a glow; for example, the damage
                    // red's 0.6588 becomes 1.3176.
                    m.SetColor("_EmissionColor", c * 2f);
                }
            }
        }

        private void FixedUpdate()
        {
            if (exploded) return;

            // Only the master detects the hit; remote clients go through OnPhotonSerializeView.
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;

            LayerMask mask = SemiFunc.LayerMaskGetShouldHits();
            // Contact is found by a 0.4-unit sphere on the should-hit layers each physics step,
            // not by collision callbacks. The first collider that is neither the potion's own nor
            // part of the thrower explodes it, so it does not burst as it leaves her.
            Collider[] hits = Physics.OverlapSphere(Position, collisionRadius, mask);
            foreach (Collider col in hits)
            {
                if (col.transform.IsChildOf(transform)) continue;
                if (enemyHost != null && enemyHost.EnemyParent != null &&
                    col.transform.IsChildOf(enemyHost.EnemyParent.transform)) continue;
                Explode();
                return;
            }
        }

        private void Explode()
        {
            if (exploded) return;
            exploded = true;

            HashSet<PlayerAvatar> seenPlayers = new HashSet<PlayerAvatar>();
            HashSet<Enemy> seenEnemies = new HashSet<Enemy>();

            // There is no layer mask here, unlike the contact check, so colliders on every layer
            // within hitRadius are considered.
            Collider[] hits = Physics.OverlapSphere(Position, hitRadius);
            foreach (Collider col in hits)
            {
                if (enemyHost != null && enemyHost.EnemyParent != null &&
                    col.transform.IsChildOf(enemyHost.EnemyParent.transform)) continue;

                // A player is recognised from any collider under its PlayerAvatar. The continue
                // after this branch keeps player colliders from also being tested as enemies.
                PlayerAvatar player = col.GetComponentInParent<PlayerAvatar>();
                if (player != null)
                {
                    if (player.isDisabled || player.deadSet || player.playerHealth == null) continue;
                    if (!seenPlayers.Add(player)) continue; // already processed via another collider

                    if (potionType == PotionType.Damage)
                    {
                        player.playerHealth.HurtOther(damage, Position, false, SemiFunc.EnemyGetIndex(enemyHost));
                    }
                    else
                    {
                        // The master adds or refreshes its own copy first, then sends the RPC to
                        // All. On the master the handler finds that copy and only refreshes it,
                        // while other clients create theirs.
                        WitchPoisonDebuff existing = player.GetComponent<WitchPoisonDebuff>();
                        if (existing != null)
                        {
                            existing.Refresh();
                        }
                        else
                        {
                            existing = player.gameObject.AddComponent<WitchPoisonDebuff>();
                            existing.Initialize(enemyHost, poisonDamagePerSecond, poisonDuration, poisonStopThreshold, poisonParticlesMaterial);
                        }

                        if (SemiFunc.IsMultiplayer())
                        {
                            PhotonView pv = GetComponentInChildren<PhotonView>();
                            if (pv != null && player.photonView != null)
                                pv.RPC("AddPoisonDebuffRPC", RpcTarget.All, player.photonView.ViewID,
                                    poisonDamagePerSecond, poisonDuration, poisonStopThreshold);
                        }
                    }
                    continue;
                }

                Enemy enemy = ResolveEnemy(col);
                if (enemy == null || enemy == enemyHost) continue; // no self-hit
                if (!seenEnemies.Add(enemy)) continue; // dedupe — children & RB colliders share the same Enemy
                if (!enemy.HasHealth || enemy.Health == null) continue;
                if (enemy.Health.dead || enemy.Health.deadImpulse) continue;

                if (potionType == PotionType.Damage)
                    enemy.Health.Hurt(enemyDamage, DirFromExplosionTo(enemy));
                else
                    ApplyEnemyPoison(enemy);
            }

            // Runs before the object is destroyed and uses its own, larger 1.5-unit radius.
            PopNearbyBalloons();

            if (breakSound != null)
            {
                // The master plays the sound itself and sends the RPC only to Others, so no client
                // hears it twice.
                breakSound.Play(Position, 1f, 1f, 1f, 1f);
                if (SemiFunc.IsMultiplayer())
                {
                    PhotonView pv = GetComponentInChildren<PhotonView>();
                    if (pv != null)
                        pv.RPC("PlayBreakSoundRPC", RpcTarget.Others);
                }
            }

            // The RPC goes only to Others because the master has already detached its particles on
            // this line.
            DetachAndPlayExplosionParticles();
            if (SemiFunc.IsMultiplayer())
            {
                PhotonView pv = GetComponentInChildren<PhotonView>();
                if (pv != null) pv.RPC("PlayExplosionParticlesRPC", RpcTarget.Others);
            }

            // Destroy the root (parent) GameObject, which also takes the rigidbody child with it.
            if (SemiFunc.IsMultiplayer())
                PhotonNetwork.Destroy(gameObject.transform.root.gameObject);
            else
                Destroy(gameObject.transform.root.gameObject);
        }

        // Walks the collider tree up: most enemy colliders carry an EnemyParent link,
        // some are simple RB-children with an EnemyRigidbody wrapper, and a few just hang
        // off the Enemy directly. Check each in order.
        private static Enemy ResolveEnemy(Collider hit)
        {
            EnemyParent ep = hit.GetComponentInParent<EnemyParent>();
            if (ep != null && ep.Enemy != null) return ep.Enemy;

            EnemyRigidbody erb = hit.GetComponentInParent<EnemyRigidbody>();
            if (erb != null && erb.enemy != null) return erb.enemy;

            // The first lookup that yields a non-null Enemy wins; if none does, null comes back
            // and Explode skips the collider.
            return hit.GetComponentInParent<Enemy>();
        }

        private Vector3 DirFromExplosionTo(Enemy enemy)
        {
            Vector3 toPos = enemy.CenterTransform != null ? enemy.CenterTransform.position : enemy.transform.position;
            Vector3 dir = toPos - Position;
            // Within 1 cm (squared length 0.0001), normalizing would give a zero or unstable
            // vector, so straight up is used instead.
            return dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector3.up;
        }

        private void ApplyEnemyPoison(Enemy target)
        {
            // One component per enemy: a second poison potion refreshes the existing timers
            // instead of stacking damage.
            WitchEnemyPoisonDebuff existing = target.GetComponent<WitchEnemyPoisonDebuff>();
            if (existing != null)
            {
                existing.Refresh();
            }
            else
            {
                existing = target.gameObject.AddComponent<WitchEnemyPoisonDebuff>();
                existing.Initialize(target, poisonDamagePerSecond, poisonDuration, poisonStopThreshold, poisonParticlesMaterial);
            }

            if (!SemiFunc.IsMultiplayer()) return;
            PhotonView myView = GetComponentInChildren<PhotonView>();
            PhotonView enemyView = target.PhotonView;
            // An enemy without a PhotonView is poisoned only on the master, so other clients show
            // no particles for it.
            if (myView != null && enemyView != null)
                myView.RPC("AddEnemyPoisonDebuffRPC", RpcTarget.All, enemyView.ViewID,
                    poisonDamagePerSecond, poisonDuration, poisonStopThreshold);
        }

        private void PopNearbyBalloons()
        {
            Collider[] hits = Physics.OverlapSphere(Position, balloonPopRadius);
            if (hits.Length == 0) return;

            HashSet<BirthdayBoyBalloon> processed = new HashSet<BirthdayBoyBalloon>();
            foreach (Collider col in hits)
            {
                // The balloon's collider may sit on a child object while its
                // BirthdayBoyBalloon component sits on a parent — walk up.
                BirthdayBoyBalloon balloon = col.GetComponentInParent<BirthdayBoyBalloon>();
                if (balloon == null || balloon.popped) continue;
                if (!processed.Add(balloon)) continue; // multiple colliders → same balloon

                balloon.popped = true;
            }
        }

        [PunRPC]
        public void PlayBreakSoundRPC()
        {
            breakSound?.Play(Position, 1f, 1f, 1f, 1f);
        }

        [PunRPC] public void PlayExplosionParticlesRPC() { DetachAndPlayExplosionParticles(); }

        [PunRPC]
        public void AddPoisonDebuffRPC(int playerViewID, int dps, float duration, float stopThreshold, PhotonMessageInfo info = default)
        {
            // The handler continues only if SemiFunc.MasterOnlyRPC accepts the message info.
            if (!SemiFunc.MasterOnlyRPC(info)) return;

            // Players are matched by PhotonView ViewID in a linear scan that stops at the first
            // match; an unknown ID changes nothing.
            foreach (PlayerAvatar candidate in SemiFunc.PlayerGetList())
            {
                if (candidate == null || candidate.photonView == null) continue;
                if (candidate.photonView.ViewID != playerViewID) continue;

                WitchPoisonDebuff debuff = candidate.GetComponent<WitchPoisonDebuff>();
                if (debuff == null)
                {
                    debuff = candidate.gameObject.AddComponent<WitchPoisonDebuff>();
                    // The host is null on receivers. The damage tick that would use it runs only
                    // on the master, where the component already exists from Explode.
                    debuff.Initialize(null, dps, duration, stopThreshold, poisonParticlesMaterial);
                }
                else
                {
                    debuff.Refresh();
                }
                break;
            }
        }

        [PunRPC]
        public void AddEnemyPoisonDebuffRPC(int enemyViewID, int dps, float duration, float stopThreshold, PhotonMessageInfo info = default)
        {
            if (!SemiFunc.MasterOnlyRPC(info)) return;

            // A missing view, or one without an Enemy, is ignored. The same dead and despawn
            // checks as WitchEnemyPoisonDebuff.Update keep a component from being added only to
            // remove itself on the next frame.
            PhotonView pv = PhotonView.Find(enemyViewID);
            if (pv == null) return;
            Enemy target = pv.GetComponent<Enemy>();
            if (target == null || !target.HasHealth || target.Health == null) return;
            if (target.Health.dead || target.Health.healthCurrent <= 0) return;
            if (target.EnemyParent != null && !target.EnemyParent.Spawned) return;

            WitchEnemyPoisonDebuff existing = target.GetComponent<WitchEnemyPoisonDebuff>();
            if (existing == null)
            {
                existing = target.gameObject.AddComponent<WitchEnemyPoisonDebuff>();
                existing.Initialize(target, dps, duration, stopThreshold, poisonParticlesMaterial);
            }
            else
            {
                existing.Refresh();
            }
        }

        // Un-parents any particle systems inside this projectile, plays them, and destroys
        // each after its lifetime elapses. Always call this *before* destroying the
        // projectile — otherwise the particles get disposed along with their parent and
        // the pop is invisible.
        private void DetachAndPlayExplosionParticles()
        {
            // Passing true also collects inactive systems. SetParent(null, true) keeps their world
            // position, so the burst appears where the potion broke.
            ParticleSystem[] particlesList = GetComponentsInChildren<ParticleSystem>(true);
            foreach (var ps in particlesList)
            {
                ps.transform.SetParent(null, true);

                if (!ps.main.loop)
                {
                    ps.Play();
                    // Non-looping systems live for their duration plus the longest start lifetime,
                    // at least 2 s; for example, 1 s + 1.5 s gives 2.5 s, while 0.5 s + 0.8 s is
                    // raised to 2 s.
                    float lifetime = ps.main.duration + ps.main.startLifetime.constantMax;
                    Destroy(ps.gameObject, Mathf.Max(lifetime, 2f));
                }
                else
                {
                    // Looping systems (like the trail) — play briefly, then clean up.
                    ps.Play();
                    Destroy(ps.gameObject, 2f);
                }
            }
        }
    }
}
