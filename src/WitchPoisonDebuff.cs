/*
 * Poisons a player. Each frame it checks its duration, keeps a green vignette up for the local
 * player and keeps a particle sphere on the avatar. On the master or in singleplayer it also deals
 * damage once per second, credited to the throwing enemy. WitchPotionProjectile adds or refreshes
 * it, and destroying it also removes the particles.
 */
using Photon.Pun;
using UnityEngine;

namespace Witch
{
    // Applied when a player is hit by a Witch's poison-potion projectile.
    // Attached to the target's PlayerAvatar on every client; only the master applies the
    // damage ticks. Removes itself when the target is at/below the skull threshold or
    // after the poison duration.
    public class WitchPoisonDebuff : MonoBehaviour
    {
        private static readonly Color PoisonColor = new Color(0.529f, 0.639f, 0.388f);

        private Enemy _enemyHost;
        private int _damagePerSecond;
        private float _duration;
        private float _stopThreshold;
        private float _elapsed;
        /// <summary>
        /// The first tick lands one second after Initialize or Refresh; the += below keeps later
        /// ticks on a one-second cadence.
        /// </summary>
        private float _timeUntilNextTick = 1f;

        private GameObject _particlesInstance;
        private Material _particlesMaterial;

        public void Initialize(Enemy enemyHost, int damagePerSecond, float duration, float stopThreshold,
            Material particlesMaterial = null)
        {
            _enemyHost = enemyHost;
            _damagePerSecond = damagePerSecond;
            _duration = duration;
            _stopThreshold = stopThreshold;
            _particlesMaterial = particlesMaterial;
        }

        // Re-hit by a later potion: restart the timers.
        public void Refresh()
        {
            _elapsed = 0f;
            _timeUntilNextTick = 1.0f;
        }

        private void Update()
        {
            PlayerAvatar player = GetComponent<PlayerAvatar>();
            if (player == null || player.playerHealth == null)
            {
                Destroy(this);
                return;
            }

            _elapsed += Time.deltaTime;
            if (_elapsed >= _duration)
            {
                Destroy(this);
                return;
            }

            // Only the poisoned player's own client tints its screen; other clients see just the
            // particles.
            if (player.isLocal)
            {
                // Vignette stays up for the whole debuff window — Refresh() extends it.
                PostProcessing.Instance.VignetteOverride(
                    PoisonColor, 0.7f, 0.5f, 1.5f, 1.5f, 1.5f, gameObject, 999);
            }

            if (_particlesInstance == null)
                _particlesInstance = CreatePoisonParticles(player);

            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;

            // Health is read before the tick, so the last tick can take it below the threshold:
            // with the defaults, 6 drops to 2.
            if (player.playerHealth.health <= _stopThreshold)
            {
                Destroy(this);
                return;
            }

            _timeUntilNextTick -= Time.deltaTime;
            if (_timeUntilNextTick <= 0f)
            {
                _timeUntilNextTick += 1.0f;
                // Damage goes through HurtOther with the avatar's own position and the host's
                // enemy index. The host is null only on clients that never reach this line.
                player.playerHealth.HurtOther(_damagePerSecond, player.transform.position, false, SemiFunc.EnemyGetIndex(_enemyHost));
            }
        }

        private GameObject CreatePoisonParticles(PlayerAvatar player)
        {
            // Sits 0.6 units above the avatar's origin with a 0.7-unit sphere, smaller than the
            // 1.0 radius used on enemies.
            return WitchPoisonParticles.Create(player.transform, new Vector3(0, 0.6f, 0), 0.7f, _particlesMaterial);
        }

        private void OnDestroy()
        {
            if (_particlesInstance != null) Destroy(_particlesInstance);
        }
    }
}
