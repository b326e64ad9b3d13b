/*
 * Declares the mod's BepInEx configuration entries and registers each one with a ServerSync
 * ConfigSync. Gameplay values are marked server-synchronized, while the holster visual and the
 * modifier key stay local to each client. Bind must run once with the plugin's ConfigFile before
 * any entry property is read, because every property is null until then. Three entries have change
 * handlers that push the new value into the local player's runtime state. The enabled toggle and
 * the mixed-skill policy call into EquipmentPatches, and the back-weapon toggle refreshes visuals
 * through a VisEquipment method found by reflection.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using ServerSync;
using UnityEngine;

namespace Brivovel.DualMastery.Configuration;

/// <summary>
/// Centralized configuration registry.
/// </summary>
internal static class ModSettings
{
    /// <summary>
    /// The single sync object for the mod, and every binding helper below adds its entry to it. It
    /// carries the display name and version values that ServerSync compares between peers, and
    /// ModRequired marks the mod as required on both sides.
    /// </summary>
    private static readonly ConfigSync Sync = new ConfigSync("brivovel.modauthor.QuaroZa")
    {
        DisplayName = Plugin.PluginName,
        CurrentVersion = Plugin.PluginVersion,
        MinimumRequiredVersion = "0.3.8",
        ModRequired = true
    };

    /// <summary>
    /// Resolved once by reflection as the parameterless UpdateVisuals overload. It is null when no
    /// such method is found, and then the back-weapon handler returns without doing anything.
    /// </summary>
    private static readonly MethodInfo? VisEquipmentUpdateVisuals =
        AccessTools.Method(typeof(VisEquipment), "UpdateVisuals", Type.EmptyTypes);

    /// <summary>
    /// Each property starts as null! and is assigned only inside Bind, so reading one before Bind
    /// returns null.
    /// </summary>
    internal static ConfigEntry<bool> LockConfiguration { get; private set; } = null!;

    // 1 - General
    internal static ConfigEntry<bool> Enabled { get; private set; } = null!;

    // 2 - Equipment
    internal static ConfigEntry<bool> AllowMixedWeaponSkills { get; private set; } = null!;
    internal static ConfigEntry<bool> SeparateBackWeapons { get; private set; } = null!;
    internal static ConfigEntry<KeyboardShortcut> OffhandSwapShortcut { get; private set; } = null!;

    // 3 - Combat
    internal static ConfigEntry<float> OffhandDamageAtZero { get; private set; } = null!;
    internal static ConfigEntry<float> PairedDamageScale { get; private set; } = null!;
    internal static ConfigEntry<float> OffhandDamageAtMax { get; private set; } = null!;
    internal static ConfigEntry<float> SecondaryDamageMultiplier { get; private set; } = null!;
    internal static ConfigEntry<float> OffhandForceAtZero { get; private set; } = null!;
    internal static ConfigEntry<float> OffhandForceAtMax { get; private set; } = null!;
    internal static ConfigEntry<float> PrimaryExtraResourceRatio { get; private set; } = null!;
    internal static ConfigEntry<float> SecondaryExtraResourceRatio { get; private set; } = null!;
    internal static ConfigEntry<float> ResourceDiscountAtMaxMastery { get; private set; } = null!;

    // 4 - Skill
    internal static ConfigEntry<bool> MasteryProgressionEnabled { get; private set; } = null!;
    internal static ConfigEntry<float> PrimaryMasteryXp { get; private set; } = null!;
    internal static ConfigEntry<float> SecondaryMasteryXp { get; private set; } = null!;
    internal static ConfigEntry<float> MasteryXpMultiplier { get; private set; } = null!;

    // 5 - Animation
    internal static ConfigEntry<float> PrimaryAnimationSpeed { get; private set; } = null!;
    internal static ConfigEntry<float> SecondaryAnimationSpeed { get; private set; } = null!;

    internal static void Bind(ConfigFile config)
    {
        // Bound raw rather than through BindSynced, then registered as ServerSync's locking entry,
        // which governs how the synchronized entries below are controlled by a server.
        LockConfiguration = BindRaw(config, "1 - General", "Lock Configuration", true,
            "When enabled on a server, synchronized gameplay settings are controlled by the server.", -100);
        Sync.AddLockingConfigEntry(LockConfiguration);

        Enabled = BindSynced(config, "1 - General", "Enabled", true,
            "Enable paired one-handed weapon behavior.", -90);
        // Subscribed right after assignment, so the handler never runs before Enabled holds its
        // bound entry.
        Enabled.SettingChanged += OnEnabledChanged;

        // 2 - Equipment
        AllowMixedWeaponSkills = BindSynced(config, "2 - Equipment", "Allow Mixed Weapon Skills", true,
            "Allow the two equipped weapons to use different weapon skill categories.", -100);
        // Changing the mixed-skill policy can make the current weapon pair invalid, so the handler
        // asks EquipmentPatches to re-check the local player's runtime state.
        AllowMixedWeaponSkills.SettingChanged += OnEquipmentPolicyChanged;

        // Bound local, so each client keeps its own holster layout regardless of the server.
        SeparateBackWeapons = BindLocal(config, "2 - Equipment", "Separate Back Weapons", true,
            "Offset the second holstered weapon so paired weapons do not overlap. Client-side visual setting.", -90);
        SeparateBackWeapons.SettingChanged += OnSeparateBackWeaponsChanged;

        // Also local, so each player picks their own modifier key; LeftAlt is only the default.
        OffhandSwapShortcut = BindLocal(config, "2 - Equipment", "Replace Offhand Modifier",
            new KeyboardShortcut(KeyCode.LeftAlt),
            "Local modifier for replacing only the left-hand item. Without the modifier, selecting a supported one-handed weapon immediately makes it the main hand and moves the previous main weapon to the off-hand. Selecting an incompatible/2H/tool item follows normal vanilla equip behavior.",
            -80);

        // 3 - Combat
        OffhandDamageAtZero = BindSyncedRange(config, "3 - Combat", "Offhand Damage At Skill 0", 0.55f, 0f, 10f,
            "Off-hand damage multiplier at 0 Dual Mastery.", -100);
        OffhandDamageAtMax = BindSyncedRange(config, "3 - Combat", "Offhand Damage At Skill 100", 0.80f, 0f, 10f,
            "Off-hand damage multiplier at 100 Dual Mastery.", -90);
        PairedDamageScale = BindSyncedRange(config, "3 - Combat", "Dual Wield Damage Scale", 0.75f, 0f, 10f,
            "Global balance scale applied to the off-hand strike after mastery and secondary multipliers. 1.0 restores legacy 0.2.7 damage.", -80);
        SecondaryDamageMultiplier = BindSyncedRange(config, "3 - Combat", "Secondary Damage Multiplier", 1.08f, 0f, 10f,
            "Additional multiplier applied to the off-hand strike during a secondary attack.", -70);
        OffhandForceAtZero = BindSyncedRange(config, "3 - Combat", "Offhand Force At Skill 0", 0.70f, 0f, 10f,
            "Off-hand force/stagger multiplier at 0 Dual Mastery.", -60);
        OffhandForceAtMax = BindSyncedRange(config, "3 - Combat", "Offhand Force At Skill 100", 0.95f, 0f, 10f,
            "Off-hand force/stagger multiplier at 100 Dual Mastery.", -50);
        PrimaryExtraResourceRatio = BindSyncedRange(config, "3 - Combat", "Primary Extra Resource Ratio", 0.60f, 0f, 10f,
            "Fraction of the off-hand attack resource cost added to a primary paired attack.", -40);
        SecondaryExtraResourceRatio = BindSyncedRange(config, "3 - Combat", "Secondary Extra Resource Ratio", 0.75f, 0f, 10f,
            "Fraction of the off-hand attack resource cost added to a secondary paired attack.", -30);
        // This range is 0 to 1 and shown as a percent, so the default 0.20 appears as 20% and
        // values above 1 fall outside the accepted range.
        ResourceDiscountAtMaxMastery = BindSyncedRange(config, "3 - Combat", "Resource Discount At Skill 100", 0.20f, 0f, 1f,
            "Maximum reduction of the off-hand resource surcharge at 100 Dual Mastery.", -20, showRangeAsPercent: true);

        // 4 - Skill
        MasteryProgressionEnabled = BindSynced(config, "4 - Skill", "Mastery Progression Enabled", true,
            "Emit Dual Mastery RaiseSkill events after successful paired attacks. Without SkillsReworked this grants Dual Mastery XP. When SkillsReworked manages Dual Mastery, SkillsReworked owns the result, including optional Level XP from its own configuration.",
            -100);
        // The XP entries pass showRangeAsPercent false explicitly, which matches the default, so
        // the manager shows the raw 0 to 100 factor.
        PrimaryMasteryXp = BindSyncedRange(config, "4 - Skill", "Primary Attack XP", 0.12f, 0f, 100f,
            "RaiseSkill factor emitted after a successful primary paired attack. With SkillsReworked this is passed through its normal managed-skill path.",
            -90, showRangeAsPercent: false);
        SecondaryMasteryXp = BindSyncedRange(config, "4 - Skill", "Secondary Attack XP", 0.18f, 0f, 100f,
            "RaiseSkill factor emitted after a successful secondary paired attack. With SkillsReworked this is passed through its normal managed-skill path.",
            -80, showRangeAsPercent: false);
        MasteryXpMultiplier = BindSyncedRange(config, "4 - Skill", "Mastery XP Multiplier", 1.00f, 0f, 100f,
            "Global multiplier applied to the Dual Mastery RaiseSkill factor.", -70, showRangeAsPercent: false);

        // 5 - Animation
        PrimaryAnimationSpeed = BindSyncedRange(config, "5 - Animation", "Primary Animation Speed", 2.00f, 0.05f, 5f,
            "Playback multiplier for primary paired attacks. Primary clips ignore their legacy authored Speed=0.7 marker, so 2.0 means an actual 2x gameplay cadence. Mounted OdinHorse combat keeps OdinHorse's own cadence.", -100, showRangeAsPercent: false);
        SecondaryAnimationSpeed = BindSyncedRange(config, "5 - Animation", "Secondary Animation Speed", 1.00f, 0.05f, 5f,
            "Additional playback multiplier for secondary paired attacks. The authored SPEED AnimationEvent inside the active Dual Mastery clip is applied first; this setting is a server-controlled tuning multiplier on top of it. Mounted OdinHorse combat keeps OdinHorse's own cadence.", -90, showRangeAsPercent: false);
    }

    /// <summary>
    /// Reads the current value from the entry instead of from the event args. It acts only when a
    /// local player exists and otherwise ignores the change.
    /// </summary>
    private static void OnEnabledChanged(object sender, EventArgs args)
    {
        var player = Player.m_localPlayer;
        if (player != null && Enabled is not null)
            Patches.EquipmentPatches.HandleEnabledChanged(player, Enabled.Value);
    }

    /// <summary>
    /// Like the enabled handler, this does nothing when there is no local player.
    /// </summary>
    private static void OnEquipmentPolicyChanged(object sender, EventArgs args)
    {
        var player = Player.m_localPlayer;
        if (player != null)
            Patches.EquipmentPatches.SanitizeRuntimeState(player);
    }

    /// <summary>
    /// Both the player and the reflected method must be present. If either is missing the change is
    /// ignored, and the new offset appears whenever the game next updates visuals.
    /// </summary>
    private static void OnSeparateBackWeaponsChanged(object sender, EventArgs args)
    {
        var player = Player.m_localPlayer;
        var visuals = player != null ? player.m_visEquipment : null;
        if (visuals == null || VisEquipmentUpdateVisuals is null)
            return;

        // Invoke gets null arguments to match the parameterless overload. Any exception is logged
        // at debug level and swallowed, so a failed refresh never escapes the SettingChanged
        // event. Plugin.Log?. skips logging when no logger is set.
        try { VisEquipmentUpdateVisuals.Invoke(visuals, null); }
        catch (Exception ex) { Plugin.Log?.LogDebug($"Could not refresh back-weapon visuals after config change: {ex.Message}"); }
    }

    /// <summary>
    /// Attaches only the Order attribute and no acceptable-value constraint. It is used directly
    /// for the lock entry and underlies BindSynced and BindLocal.
    /// </summary>
    private static ConfigEntry<T> BindRaw<T>(ConfigFile config, string section, string key,
        T defaultValue, string description, int order) =>
        config.Bind(section, key, defaultValue, new ConfigDescription(
            description, null, new ConfigurationManagerAttributes { Order = order }));

    private static ConfigEntry<T> BindSynced<T>(ConfigFile config, string section, string key,
        T defaultValue, string description, int order)
    {
        var entry = BindRaw(config, section, key, defaultValue, description, order);
        // AddConfigEntry returns ServerSync's wrapper for the entry, and setting
        // SynchronizedConfig to true marks the entry's value for synchronization from the server.
        Sync.AddConfigEntry(entry).SynchronizedConfig = true;
        return entry;
    }

    private static ConfigEntry<float> BindSyncedRange(ConfigFile config,
        string section, string key, float defaultValue, float min, float max,
        string description, int order, bool showRangeAsPercent = false)
    {
        // ShowRangeAsPercent is set to null rather than false when it is not requested, which
        // leaves the configuration manager's own default display in place.
        var entry = config.Bind(section, key, defaultValue, new ConfigDescription(
            description, new AcceptableValueRange<float>(min, max),
            new ConfigurationManagerAttributes
            {
                Order = order,
                ShowRangeAsPercent = showRangeAsPercent ? true : null
            }));
        Sync.AddConfigEntry(entry).SynchronizedConfig = true;
        return entry;
    }

    private static ConfigEntry<T> BindLocal<T>(ConfigFile config, string section, string key,
        T defaultValue, string description, int order)
    {
        var entry = BindRaw(config, section, key, defaultValue, description, order);
        // Local entries are still registered with the sync object, but SynchronizedConfig false
        // keeps their value per client.
        Sync.AddConfigEntry(entry).SynchronizedConfig = false;
        return entry;
    }

    /// <summary>
    /// Same shape as BindSyncedRange, but the entry stays client-controlled and there is no percent
    /// display option.
    /// </summary>
    private static ConfigEntry<float> BindLocalRange(ConfigFile config,
        string section, string key, float defaultValue, float min, float max,
        string description, int order)
    {
        var entry = config.Bind(section, key, defaultValue, new ConfigDescription(
            description, new AcceptableValueRange<float>(min, max),
            new ConfigurationManagerAttributes { Order = order }));
        Sync.AddConfigEntry(entry).SynchronizedConfig = false;
        return entry;
    }
}
