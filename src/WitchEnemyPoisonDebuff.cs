/*
 * Damages a poisoned enemy once per second and shows green particles on it. WitchPotionProjectile
 * adds or refreshes this component on the master and, through an RPC, on every client. Every
 * client advances the timer, builds the particle sphere through WitchPoisonParticles, and removes
 * the component when the target dies, despawns or the duration runs out. Only the master or a
 * singleplayer game checks the health threshold and applies the damage. Destroying the component
 * also destroys its particle object.
 */
using Photon.Pun;
using UnityEngine;

namespace Witch
{
    // Poisons another enemy — lethal: periodically damages until the target is dead
    // or despawned, or until health drops to the configured skull threshold.
    public class WitchEnemyPoisonDebuff : MonoBehaviour
    {
        private Enemy _target;
        private int _damagePerSecond;
        private float _duration;
        private float _stopThreshold;
        private float _elapsed;
        /// <summary>
        /// Starts at one second, so the first tick lands a full second after Initialize or Refresh
        /// rather than on the first frame.
        /// </summary>
        private float _timeUntilNextTick = 1f;

        private GameObject _particlesInstance;
        private Material _particlesMaterial;

        public void Initialize(Enemy target, int damagePerSecond, float duration, float stopThreshold,
            Material particlesMaterial = null)
        {
            _target = target;
            _damagePerSecond = damagePerSecond;
            _duration = duration;
            _stopThreshold = stopThreshold;
            _particlesMaterial = particlesMaterial;
        }

        /// <summary>
        /// Resets only the timers; damage, duration and threshold keep their values from the first
        /// Initialize, so a later potion extends the poison by restarting its full duration.
        /// </summary>
        public void Refresh()
        {
            _elapsed = 0f;
            _timeUntilNextTick = 1.0f;
        }

        private void Update()
        {
            // Safety: target gone before we start ticking → remove silently.
            if (_target == null || !_target.HasHealth || _target.Health == null)
            {
                Destroy(this);
                return;
            }

            if (_target.Health.dead || _target.Health.healthCurrent <= 0)
            {
                Destroy(this);
                return;
            }

            // Target despawned mid-poison.
            if (_target.EnemyParent != null && !_target.EnemyParent.Spawned)
            {
                Destroy(this);
                return;
            }

            _elapsed += Time.deltaTime;
            // Checked on every client, so the particles disappear everywhere once the duration
            // passes, even though only the master deals damage.
            if (_elapsed >= _duration)
            {
                Destroy(this);
                return;
            }

            if (_particlesInstance == null)
                _particlesInstance = CreateParticles();

            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;

            // The threshold is checked before the tick, so one tick can take health below it: with
            // the defaults of 4 per second and a threshold of 4, health 6 drops to 2 and the next
            // frame removes the component.
            if (_target.Health.healthCurrent <= _stopThreshold)
            {
                Destroy(this);
                return;
            }

            _timeUntilNextTick -= Time.deltaTime;
            if (_timeUntilNextTick <= 0f)
            {
                // Adding one second instead of resetting to it carries the overshoot: a timer at
                // 0.02 that loses a 0.05-second frame sits at -0.03 and becomes 0.97, keeping a
                // one-second average cadence.
                _timeUntilNextTick += 1.0f;
                _target.Health.Hurt(_damagePerSecond, _target.transform.up);
            }
        }

        // Vertically center particles on the enemy's rigidbody, measured in the enemy's local
        // space. Falls back to a flat offset when there is no rigidbody or the offset looks wrong.
        private GameObject CreateParticles()
        {
            float yOffset = 1.0f;
            if (_target.Rigidbody != null)
            {
                // The particle object is parented to the enemy transform, so the rigidbody's
                // position in that local space matches the space localPosition uses; 1.3 is used
                // as is, while 0.02 or 8 fall back to 1.0.
                float y = _target.transform.InverseTransformPoint(_target.Rigidbody.transform.position).y;
                if (y > 0.05f && y <= 6.0f) yOffset = y;
            }
            return WitchPoisonParticles.Create(_target.transform, new Vector3(0, yOffset, 0), 1.0f, _particlesMaterial);
        }

        private void OnDestroy()
        {
            if (_particlesInstance != null) Destroy(_particlesInstance);
        }
    }

    internal static class WitchPoisonParticles
    {
        /// <summary>
        /// Same values as the green poison potion. Both debuffs use this helper, so particles on
        /// players and on enemies share one look.
        /// </summary>
        internal static readonly Color PoisonColor = new Color(0.529f, 0.639f, 0.388f);

        internal static GameObject Create(Transform parent, Vector3 localPosition, float radius, Material material)
        {
            GameObject go = new GameObject("WitchPoisonParticles");
            // worldPositionStays is false, so localPosition is measured from the parent and the
            // sphere follows the target as it moves.
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;

            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            var main = ps.main;
            main.startColor = new Color(PoisonColor.r, PoisonColor.g, PoisonColor.b, 0.7f);
            main.startSize = 0.25f;
            main.startLifetime = 1.2f;
            main.startSpeed = 0.5f;
            main.maxParticles = 80;
            main.loop = true;
            // A small negative gravity makes the particles drift upward. Loop keeps the effect
            // running until the owning debuff destroys the object.
            main.gravityModifier = -0.05f;

            var emission = ps.emission;
            emission.rateOverTime = 30f;

            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = radius;

            if (material != null)
                ps.GetComponent<ParticleSystemRenderer>().material = material;

            var colorOL = ps.colorOverLifetime;
            colorOL.enabled = true;
            Gradient grad = new Gradient();
            // The colour stays constant while alpha fades from 0.8 to 0 over each particle's life.
            // With no material passed, the renderer keeps its default.
            grad.SetKeys(
                new GradientColorKey[] { new GradientColorKey(PoisonColor, 0f), new GradientColorKey(PoisonColor, 1f) },
                new GradientAlphaKey[] { new GradientAlphaKey(0.8f, 0f), new GradientAlphaKey(0f, 1f) }
            );
            colorOL.color = grad;

            ps.Play();
            return go;
        }
    }
}
