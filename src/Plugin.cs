/*
 * BepInEx entry point: Awake binds settings, loads the translation files, loads content, prepares
 * the skill definition and applies every Harmony patch in the assembly, and OnDestroy removes
 * those patches.
 */
namespace Brivovel.DualMastery;

using Brivovel.DualMastery.Assets;
using Brivovel.DualMastery.Configuration;
using Brivovel.DualMastery.Progression;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

/// <summary>
/// Adds a second skill and an off-hand weapon-visibility mode.
/// </summary>
[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
[BepInDependency("ishid4.mods.betterarchery", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("Raelaziel.OdinHorse", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("windstride.bowanimations", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("M2Valheim.SkillsReworked", BepInDependency.DependencyFlags.SoftDependency)]
public sealed class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// The GUID is also the Harmony id, so UnpatchAll(PluginGuid) in OnDestroy removes only patches registered
    /// under it.
    /// </summary>
    public const string PluginGuid = "brivovel.beldevio.QuaroZa";
    public const string PluginName = "QuaroZa";
    public const string PluginVersion = "0.3.8";

    private Harmony? _harmony;
    internal static ManualLogSource Log { get; private set; } = null!;
    /// <summary>
    /// Shared static instance; loadJson fills BrivovelTranslator.translations, which the
    /// translation patches read.
    /// </summary>
    public static readonly JsonLoader jsonLoader = new JsonLoader();

    /// <summary>
    /// ContentPack.Load must come before MasterySkill.Initialize, because the cached skill
    /// definition copies ContentPack.SkillIcon once. Patching comes last, so no patch runs before
    /// Log, settings and translations are set.
    /// </summary>
    private void Awake()
    {
        Log = Logger;
        ModSettings.Bind(Config);
        jsonLoader.loadJson();
        ContentPack.Load();
        MasterySkill.Initialize();

        _harmony = new Harmony(PluginGuid);
        _harmony.PatchAll(typeof(Plugin).Assembly);
        Logger.LogInfo($"{PluginName} {PluginVersion} loaded.");
    }

    private void OnDestroy()
    {
        _harmony?.UnpatchAll(PluginGuid);
    }
}
