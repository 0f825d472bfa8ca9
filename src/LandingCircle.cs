/*
 * Draws a flat warning ring on the ground and removes it when its lifetime ends, making it blink
 * during the final second. Create builds a new GameObject, adds this component and sets it up, so
 * callers never place it in a scene themselves. Initialize sets up the LineRenderer once and
 * writes the ring's vertices in world space. After that, Update only counts time and changes the
 * line's alpha.
 */
using UnityEngine;

namespace Witch
{
    /// <summary>
    /// 药水落点预警圈：地面上的圆环，最后 1s 闪烁，寿命到后自动销毁
    /// </summary>
    public class LandingCircle : MonoBehaviour
    {
        /// <summary>
        /// With loop on, the last vertex joins the first, so 48 points give 48 straight edges.
        /// </summary>
        private const int Segments = 48;

        private LineRenderer _line;
        private Material _material;
        private float _lifetime;
        private float _elapsed;
        private Color _color;

        public static LandingCircle Create(Vector3 center, float radius, Color color, float lifetime)
        {
            var go = new GameObject("LandingCircle");
            var circle = go.AddComponent<LandingCircle>();
            circle.Initialize(center, radius, color, lifetime);
            return circle;
        }

        private void Initialize(Vector3 center, float radius, Color color, float lifetime)
        {
            _color    = color;
            _lifetime = lifetime;

            _line = gameObject.AddComponent<LineRenderer>();
            // The vertices are absolute positions, so moving this GameObject would not move the
            // ring.
            _line.useWorldSpace = true;
            _line.loop          = true;
            _line.positionCount = Segments;
            _line.startWidth    = 0.08f;
            _line.endWidth      = 0.08f;
            _line.startColor    = color;
            _line.endColor      = color;

            // If neither shader is found, the LineRenderer keeps whatever material it has by
            // default.
            var shader = Shader.Find("Sprites/Default");
            if (shader == null)
                shader = Shader.Find("Unlit/Color");
            if (shader != null)
            {
                _material = new Material(shader);
                _line.material = _material;
                _line.material.color = color;
            }

            // ── 圆环顶点（略高于地面避免 Z-fighting）──
            for (int i = 0; i < Segments; i++)
            {
                float angle = i * Mathf.PI * 2f / Segments;
                // Example: when i is 12, the angle is π/2 and the point is the center plus (0,
                // 0.05, radius).
                Vector3 point = center + new Vector3(Mathf.Cos(angle) * radius, 0.05f, Mathf.Sin(angle) * radius);
                _line.SetPosition(i, point);
            }
        }

        private void Update()
        {
            _elapsed += Time.deltaTime;
            // A lifetime of zero or less removes the ring on its first frame.
            if (_elapsed >= _lifetime)
            {
                Destroy(gameObject);
                return;
            }

            // ── 最后 1s 闪烁 ──
            float remaining = _lifetime - _elapsed;
            if (remaining < 1f)
            {
                // The alpha swings between 0 and 1 at 20 radians per second, about three blinks a
                // second. Only the line's colours change here; the material colour stays as set.
                float alpha = (Mathf.Sin(_elapsed * 20f) + 1f) * 0.5f;
                Color c = _color;
                c.a = alpha;
                _line.startColor = c;
                _line.endColor   = c;
            }
        }

        private void OnDestroy()
        {
            // The material was made for this ring alone, and Unity does not free it with the ring.
            if (_material != null)
                Destroy(_material);
        }
    }
}
