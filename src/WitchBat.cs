/*
 * Moves a spawned bat model along a wandering, bobbing path for a set lifetime, then destroys it.
 * A spawner passes a starting velocity and lifetime to Initialize, which also picks random bob and
 * roll settings so no two bats move alike. Each Update ages the bat, bends its heading at random
 * short intervals, moves it forward, adds a vertical bob, faces it along its heading with a roll,
 * and shrinks it to nothing over the last half second. Start plays the appear sound and offsets
 * the animator so the bats do not flap in step.
 */
using Photon.Pun;
using UnityEngine;

namespace Witch
{
    /// <summary>
    /// 女巫驭蝠动画：
    ///   - 蝙蝠模型沿简单的飘动轨迹（带轻微上下浮动+水平缓绕的曲线）移动
    ///   - 寿命最后 0.5s 内缩小到 0
    ///   - 寿命（默认 2.5s）到后自动销毁
    /// </summary>
    public sealed class WitchBat : MonoBehaviour
    {
        // ── 参数（由 Initialize 注入）─────────────────────────────────────
        private float _speed            = 3f;
        private float _lifeTime         = 2.5f;
        private float _wobbleFrequency  = 5f;   // 上下浮动频率
        private float _wobbleAmplitude  = 0.5f; // 上下浮动幅度
        private float _rollAmplitude    = 15f;  // 左右翻滚（绕前后轴）最大角度
        /// <summary>
        /// Overwritten in Awake with the prefab's own scale, so the shrink works from the authored
        /// size rather than one.
        /// </summary>
        private Vector3 _initialScale   = Vector3.one;
        /// <summary>
        /// Yaw in degrees applied after facing the flight direction, to turn the model's forward
        /// axis onto its heading.
        /// </summary>
        [SerializeField] private float modelYawOffset;
        private const float ShrinkDuration = 0.5f;

        [SerializeField] private Sound soundAppear;

        // ── 内部状态 ───────────────────────────────────────────────────────
        private Vector3 _velocity;
        private float   _age;
        private float   _turnTimer;
        private float   _wobblePhase;

        private void Awake()
        {
            _initialScale = transform.localScale;
        }

        private void Start()
        {
            soundAppear?.Play(transform.position);
            // 每只蝙蝠的动画起始帧随机化，避免扇翅膀步调一致
            var anim = GetComponentInChildren<Animator>();
            if (anim != null && anim.runtimeAnimatorController != null)
                anim.Update(UnityEngine.Random.Range(0f, 1f));
        }

        public void Initialize(Vector3 velocity, float lifeTime)
        {
            _velocity       = velocity;
            // Every later turn rescales the heading to this length, so speed stays constant. The
            // floor keeps a tiny input from stalling the bat: a velocity of (0.1, 0, 0) gives a
            // speed of 0.5.
            _speed          = Mathf.Max(0.5f, velocity.magnitude);
            // Keeps the lifetime at 0.6 s or more so the full 0.5 s shrink fits: a requested 0.2
            // becomes 0.6.
            _lifeTime       = Mathf.Max(ShrinkDuration + 0.1f, lifeTime);
            _age            = 0f;
            _turnTimer      = 0f;
            _wobblePhase    = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
            _wobbleFrequency = UnityEngine.Random.Range(4f, 7f);
            _wobbleAmplitude = UnityEngine.Random.Range(0.2f, 0.55f);
            _rollAmplitude   = UnityEngine.Random.Range(12f, 28f);
        }

        private void Update()
        {
            _age += Time.deltaTime;
            // Returning right after Destroy keeps this frame from moving or scaling a bat that is
            // being removed.
            if (_age >= _lifeTime)
            {
                Destroy(gameObject);
                return;
            }

            // ── 方向变化：周期性微调 velocity 制造曲折飞行 ──
            _turnTimer -= Time.deltaTime;
            if (_turnTimer <= 0f)
            {
                _turnTimer = UnityEngine.Random.Range(0.15f, 0.45f);
                // 在当前方向上随机偏转
                Vector3 deviated = Vector3.Slerp(_velocity.normalized, UnityEngine.Random.onUnitSphere, UnityEngine.Random.Range(0.35f, 0.7f));
                deviated.y = Mathf.Clamp(deviated.y, -0.35f, 0.75f); // 限制垂直偏转角度
                // Clamping y changes the vector's length, so it is normalised again to restore
                // _speed.
                _velocity = deviated.normalized * _speed;
            }

            // ── 前向移动 ──
            transform.position += _velocity * Time.deltaTime;

            // ── 上下浮动 ──
            _wobblePhase += _wobbleFrequency * Time.deltaTime;
            // The sine is scaled by deltaTime, so it acts as an up-and-down speed and the height
            // swings back and forth without drifting.
            transform.position += Vector3.up * (Mathf.Sin(_wobblePhase) * _wobbleAmplitude * Time.deltaTime);

            // ── 左右翻滚（绕飞行方向的 Z 轴）+ 朝向飞行方向 + 修正美术模型角度 ──
            if (_velocity.sqrMagnitude > 0.0001f)
            {
                // The 1.2 factor lets the roll slowly slip out of step with the bob.
                float roll = Mathf.Sin(_wobblePhase * 1.2f) * _rollAmplitude;
                var rollQuat = Quaternion.Euler(0f, 0f, roll);
                // Order matters: face the velocity, then apply the model's yaw correction, then
                // roll about the resulting forward axis.
                transform.rotation = Quaternion.LookRotation(_velocity)
                                   * Quaternion.Euler(0f, modelYawOffset, 0f)
                                   * rollQuat;
            }

            // ── 临消到时缩小 ──
            float remaining = _lifeTime - _age;
            if (remaining < ShrinkDuration)
            {
                // With a lifetime of 2.5 and an age of 2.25, 0.25 s remain, so t is 0.5 and the
                // bat is at half scale.
                float t = Mathf.Max(0f, remaining / ShrinkDuration);
                transform.localScale = _initialScale * t;
            }
        }
    }
}
