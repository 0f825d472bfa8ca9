/*
 * Binds the enemy's tuning values to the config file and then applies every Harmony patch in the
 * assembly. Awake sets the shared logger first, binds the settings next, and only then patches, so
 * patched code finds every static entry filled. Other code reads these values through the static
 * entries.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace Witch
{
    [BepInPlugin("com.garbebex.witch", "Witch", "1.2.0")]
    [BepInDependency("REPOLib")]
    [BepInProcess("REPO.exe")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Static so that patch code, which runs outside this instance, can write to the plugin's
        /// log.
        /// </summary>
        internal static ManualLogSource Log;

        private Harmony _harmony;

        /// <summary>
        /// Each default takes effect only when the config file has no value for that key; otherwise
        /// the file's value wins.
        /// </summary>
        internal static ConfigEntry<int>   MaxHealth;
        internal static ConfigEntry<int>   HealAmount;
        internal static ConfigEntry<float> HealCooldown;
        internal static ConfigEntry<float> AttackCooldown;
        internal static ConfigEntry<float> AttackRange;
        internal static ConfigEntry<float> ThrowSpeed;
        internal static ConfigEntry<float> HealthPackDropChance;
        internal static ConfigEntry<float> PoisonChance;
        internal static ConfigEntry<bool>  ShowLandingCircle;

        private void Awake()
        {
            Log = Logger;

            MaxHealth        = Config.Bind("Witch", "MaxHealth",        250,   "女巫最大生命值");
            HealAmount       = Config.Bind("Witch", "HealAmount",       60,    "每次回血量");
            HealCooldown     = Config.Bind("Witch", "HealCooldown",     8f,    "回血间隔（秒）");
            AttackCooldown   = Config.Bind("Witch", "AttackCooldown",   4f,    "攻击冷却（秒）");
            AttackRange      = Config.Bind("Witch", "AttackRange",      8f,    "攻击/索敌范围（米）");
            ThrowSpeed       = Config.Bind("Witch", "ThrowSpeed",       8f,    "药水初速度（m/s）");
            // Both chances are fractions from 0 to 1; for example, 0.3 means 30 percent.
            HealthPackDropChance = Config.Bind("Witch", "HealthPackDropChance", 0.3f, "医疗包掉落爆率（0.3=30%，1=100%）");
            PoisonChance     = Config.Bind("Witch", "PoisonChance",     0.5f,  "毒药水概率（0.5=1:1，0=全伤害，1=全毒）");
            // Only changes what the local player sees.
            ShowLandingCircle = Config.Bind("Witch", "ShowLandingCircle", true,
                                            "是否显示药水落点的预警圈。默认开。这是每个玩家各自的本地显示设置——关掉只影响你自己的画面，不影响其他玩家，也不影响女巫的投掷僵直（战斗难度不变）。");

            _harmony = new Harmony("com.garbebex.witch");
            // Applies every Harmony patch class found in this assembly.
            _harmony.PatchAll();
            Log.LogInfo("Witch behaviour plugin loaded.");
        }
    }
}
