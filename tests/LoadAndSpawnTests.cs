/*
 * Checks what happens when the plug-in loads and when witches spawn. Loading must keep a value
 * already in the config file, add the missing keys with their defaults, patch five
 * EnemyBombThrower methods with prefixes under the plug-in's Harmony id, and register the potion
 * and health-pack network prefabs. Spawning must give each witch health from MaxHealth.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using Xunit;

namespace Witch.Tests
{
    public class LoadAndSpawnTests
    {
        [Fact]
        public void Load_KeepsTheFilesValue_WritesTheMissingKeys_AndPatchesTheBombThrower()
        {
            using var level = new Level("MaxHealth = 321");

            string[] file = File.ReadAllLines(Level.ConfigPath(level.Folder));
            // Only the lines holding " = " are compared, in file order: 321 comes from the file
            // and every other value is a written default. The "##" description lines are checked
            // separately.
            Assert.Equal(new[]
            {
                "MaxHealth = 321", "HealAmount = 60", "HealCooldown = 8", "AttackCooldown = 4", "AttackRange = 8",
                "ThrowSpeed = 8", "HealthPackDropChance = 0.3", "PoisonChance = 0.5", "ShowLandingCircle = true",
            }, file.Where(l => l.Contains(" = ")));
            Assert.Contains("## 女巫最大生命值", file);
            foreach (string method in new[] { "UpdateState", "OnDeath", "RotationStateSet", "BackAwayLogic", "OnHurt" })
                Assert.Contains(Harmony.GetPatchInfo(AccessTools.Method(typeof(EnemyBombThrower), method)).Prefixes,
                    p => p.owner == "com.garbebex.witch");
            Assert.True(level.Has("Witch behaviour plugin loaded."));
        }

        [Fact]
        public void Spawn_TakesMaxHealthFromTheConfig_ForEveryWitch()
        {
            using var level = new Level("MaxHealth = 300");
            level.Do("witch W 0 0 0", "witch V 9 0 9", "run 0.1");

            foreach (string witch in new[] { "W", "V" })
            {
                Assert.Equal(300, level.Get<EnemyHealth>(witch).health);
                Assert.Equal(300, level.Get<EnemyHealth>(witch).healthCurrent);
            }
            Assert.Equal(2, level.Count("WitchBehaviour initialized. Health = 300"));
            Assert.True(REPOLib.Modules.NetworkPrefabs.HasNetworkPrefab("WitchPotion"));
            Assert.True(REPOLib.Modules.NetworkPrefabs.HasNetworkPrefab("HealthPack"));
        }
    }
}
