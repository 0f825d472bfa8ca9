/*
 * Prints, after each frame, what the game would show that the stand-ins do not report themselves:
 * landing circles, potions, the drinking potion, health packs and bats as they appear and go, each
 * enemy's health as it changes, and poison taking hold and ending on players and enemies.
 */
using System.Collections.Generic;
using System.Linq;
using Stubs;
using UnityEngine;
using Witch;

namespace Example
{
    /// <summary>
    /// Remembers which objects it has announced, keyed by reference with their label and last
    /// position, and the last line printed for each health and poison key.
    /// </summary>
    internal sealed class Watcher
    {
        private readonly Dictionary<string, GameObject> _named;
        private readonly Dictionary<GameObject, (string label, Vector3 last)> _shown =
            new Dictionary<GameObject, (string, Vector3)>(ReferenceEqualityComparer.Instance);
        private readonly Dictionary<string, string> _state = new Dictionary<string, string>();

        internal Watcher(Dictionary<string, GameObject> named) { _named = named; }

        /// <summary>
        /// Only two names: red when the red channel exceeds green, green otherwise, so yellow (1,
        /// 1, 0) is called green.
        /// </summary>
        private static string ColourName(Color c) => c.r > c.g ? "red" : "green";

        internal void Frame()
        {
            var bats = new List<Vector3>();
            foreach (GameObject go in Engine.Objects)
            {
                // Inactive objects are skipped until they become active; announced ones are never
                // announced twice.
                if (!go.activeInHierarchy || _shown.ContainsKey(go)) continue;
                string label = Describe(go, out string appears, out Vector3 at);
                if (label == null) continue;
                _shown[go] = (label, at);
                // Bats are not announced one by one; they share one line giving the count and the
                // first bat's position.
                if (label == "bat") bats.Add(at);
                else Engine.Show(appears);
            }
            if (bats.Count > 0) Engine.Show($"{bats.Count} bat(s) fly out around {bats[0]}");

            int batsGone = 0;
            // A copy, because entries are replaced and removed inside the loop.
            foreach (var entry in _shown.ToArray())
            {
                // Unity's equality makes a destroyed object equal null; live entries keep their
                // position current, except landing circles, which keep the centre worked out from
                // their line points.
                if (entry.Key != null)
                {
                    if (entry.Value.label != "landing circle") _shown[entry.Key] = (entry.Value.label, entry.Key.transform.position);
                    continue;
                }
                // The position printed for where it went is the last one recorded while it was
                // alive.
                _shown.Remove(entry.Key);
                if (entry.Value.label == "bat") batsGone++;
                else Engine.Show($"{entry.Value.label} gone at {entry.Value.last}");
            }
            if (batsGone > 0) Engine.Show($"{batsGone} bat(s) gone");

            foreach (var (name, go) in _named)
            {
                if (go == null) continue;
                Enemy enemy = go.GetComponent<EnemyParent>()?.Enemy;
                if (enemy != null) Track(name + " health", $"{name} health {enemy.Health.healthCurrent}/{enemy.Health.health}");
                else if (go.GetComponent<PlayerAvatar>() == null) continue;
                bool poisoned = enemy != null ? enemy.GetComponent<WitchEnemyPoisonDebuff>() != null : go.GetComponent<WitchPoisonDebuff>() != null;
                Track(name + " poison", poisoned ? $"{name} is poisoned" : $"{name} is free of poison");
            }
        }

        /// <summary>Prints the line when it differs from the last one for the same key; a first "free of poison" is not news.</summary>
        private void Track(string key, string line)
        {
            bool known = _state.TryGetValue(key, out string last);
            if (known && last == line) return;
            _state[key] = line;
            // For p1, a first "p1 is free of poison" is stored silently, then "p1 is poisoned" and
            // a later "p1 is free of poison" are both printed.
            if (known || !line.EndsWith("free of poison")) Engine.Show(line);
        }

        private static string Describe(GameObject go, out string appears, out Vector3 at)
        {
            at = go.transform.position;
            appears = null;
            if (go.GetComponent<LandingCircle>() != null)
            {
                var line = go.GetComponent<LineRenderer>();
                Vector3 centre = Vector3.zero;
                // The centre is the mean of the line's points and the radius the distance to the
                // first: points at (±1, 0, 0) and (0, 0, ±1) give centre (0, 0, 0) and radius
                // 1.00.
                for (int i = 0; i < line.positionCount; i++) centre += line.GetPosition(i) / line.positionCount;
                Vector3 edge = line.GetPosition(0) - centre;
                at = centre;
                appears = $"landing circle at {centre}, radius {edge.magnitude:0.00}, {ColourName(line.startColor)} {line.startColor}";
                return "landing circle";
            }
            var potion = go.GetComponent<WitchPotionProjectile>();
            // A disabled projectile is not recorded, so it is checked again each frame until
            // enabled.
            if (potion != null && potion.enabled)
            {
                Color c = go.GetComponentInChildren<Renderer>().sharedMaterial.color;
                appears = $"{potion.potionType} potion appears at {at}, {ColourName(c)} {c}, flying at {go.GetComponent<Rigidbody>().velocity}";
                return $"{potion.potionType} potion";
            }
            if (go.GetComponent<WitchBat>() != null) return "bat";
            switch (go.name)
            {
                case "HealPotion(Clone)":
                    // Game renames each spawned root, so this names the spawned object the potion
                    // sits under.
                    appears = $"drinking potion appears in {go.transform.root.name}'s hand at {at}";
                    return "drinking potion";
                case "HealthPack(Clone)":
                    appears = $"health pack drops at {at}";
                    return "health pack";
            }
            return null;
        }
    }
}
