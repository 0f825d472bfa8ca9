using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace Witch;

[BepInPlugin("com.garbebex.witch", "Witch", "0.1.0")]
[BepInDependency("REPOLib", BepInDependency.DependencyFlags.HardDependency)]
[BepInProcess("REPO.exe")]
public sealed class Plugin : BaseUnityPlugin
{
    internal static new BepInEx.Logging.ManualLogSource Log = null!;

    // Harmony 实例：Awake 里创建、PatchAll() 全量挂载。
    private HarmonyLib.Harmony? _harmony;

    // 可调字段(读配置文件)
    internal static ConfigEntry<int> MaxHealth = null!;
    internal static ConfigEntry<int> HealAmount = null!;
    internal static ConfigEntry<float> HealCooldown = null!;
    internal static ConfigEntry<float> AttackCooldown = null!;
    internal static ConfigEntry<float> AttackRange = null!;
    internal static ConfigEntry<float> ThrowSpeed = null!;
    internal static ConfigEntry<float> HealthPackDropChance = null!;
    internal static ConfigEntry<float> PoisonChance = null!;
    // 预警圈显示开关。默认开。这是本地、每个玩家自己的显示设置——关掉只影响自己看不看得到。
    internal static ConfigEntry<bool> ShowLandingCircle = null!;

    private void Awake()
    {
        Log = Logger;

        MaxHealth = Config.Bind("Witch", "MaxHealth", 250, "女巫最大生命值");
        HealAmount = Config.Bind("Witch", "HealAmount", 60, "每次回血量");
        HealCooldown = Config.Bind("Witch", "HealCooldown", 8f, "回血间隔（秒）");
        AttackCooldown = Config.Bind("Witch", "AttackCooldown", 4f, "攻击冷却（秒）");
        AttackRange = Config.Bind("Witch", "AttackRange", 8f, "攻击/索敌范围（米）");
        ThrowSpeed = Config.Bind("Witch", "ThrowSpeed", 8f, "药水初速度（m/s）");
        HealthPackDropChance = Config.Bind("Witch", "HealthPackDropChance", 0.3f, "医疗包掉落爆率（0.3=30%，1=100%）");
        PoisonChance = Config.Bind("Witch", "PoisonChance", 0.5f, "毒药水概率（0.5=1:1，0=全伤害，1=全毒）");
        ShowLandingCircle = Config.Bind("Witch", "ShowLandingCircle", true,
            "是否显示药水落点的预警圈。默认开。这是每个玩家各自的本地显示设置——关掉只影响你自己的画面，"
            + "不影响其他玩家，也不影响女巫的投掷僵直（战斗难度不变）。");

        _harmony = new HarmonyLib.Harmony("com.garbebex.witch");
        _harmony.PatchAll();
        Log.LogInfo("Witch behaviour plugin loaded.");
    }
}
