using UnityEngine;

namespace Witch;

// 落点预警圈：在预计落点生成一个发光圆环，持续指定时间后自动销毁，
// 让玩家提前看到危险、观察并走开。仅为视觉效果。
public class LandingCircle : MonoBehaviour
{
    private LineRenderer _line;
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
        _color = color;
        _lifetime = lifetime;

        _line = gameObject.AddComponent<LineRenderer>();
        _line.useWorldSpace = true;
        _line.loop = true;
        _line.positionCount = 48;
        _line.startWidth = 0.08f;
        _line.endWidth = 0.08f;
        _line.startColor = color;
        _line.endColor = color;

        // 优先用 Sprites/Default 材质，找不到则退回 Unlit/Color
        var shader = Shader.Find("Sprites/Default");
        if (shader == null) shader = Shader.Find("Unlit/Color");
        if (shader != null)
        {
            _line.material = new Material(shader);
            _line.material.color = color;
        }

        for (int i = 0; i < 48; i++)
        {
            float angle = i * Mathf.PI * 2f / 48f;
            var pos = center + new Vector3(Mathf.Cos(angle) * radius, 0.05f, Mathf.Sin(angle) * radius);
            _line.SetPosition(i, pos);
        }
    }

    private void Update()
    {
        _elapsed += Time.deltaTime;
        if (_elapsed >= _lifetime)
        {
            Destroy(gameObject);
            return;
        }

        // 最后 1 秒闪烁,提示即将消失
        float remaining = _lifetime - _elapsed;
        if (remaining < 1f)
        {
            float pulse = (Mathf.Sin(_elapsed * 20f) + 1f) * 0.5f;
            var c = _color;
            c.a = pulse;
            _line.startColor = c;
            _line.endColor = c;
        }
    }
}
