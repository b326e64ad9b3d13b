/*
 * Decides whether the Windstride bow-animation plugin currently owns a player's bow animations, so
 * that Dual Mastery can stay out of the way. Detection runs once, lazily: the plugin's assembly is
 * looked up through the BepInEx chainloader, by GUID and then by name, or among loaded assemblies,
 * and then reflected for a BowDrawDriver type with a Drawing property. IsBowAnimationOwner reports
 * ownership while that driver draws or while the local player holds a bow. It extends ownership by
 * a short grace window stored per player instance ID, and a paired loadout on the local player
 * ends that window at once.
 */
using Brivovel.DualMastery.Core;
using BepInEx.Bootstrap;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Brivovel.DualMastery.Compatibility
{
    /// <summary>
    /// Yields bow animation ownership to WindstridesBowAnimations while it drives a bow draw
    /// or while the local player holds a bow, with a short grace period afterwards.
    /// </summary>
    internal static class WindstrideCompatibility
    {
        /// <summary>
        /// Tried first as an exact chainloader key before the looser name searches.
        /// </summary>
        private const string PluginGuid = "windstride.bowanimations";
        private const string KnownDriverTypeName = "BowDrawDriver";
        /// <summary>
        /// Example: a bow put away at unscaled time 10.00 keeps ownership until 10.35.
        /// </summary>
        private const float BowOwnershipGraceSeconds = 0.35f;

        /// <summary>
        /// Set before discovery runs, so discovery happens once even if it throws or finds nothing.
        /// </summary>
        private static bool _initialized;
        private static bool _installed;
        private static Type _driverType;
        private static PropertyInfo _drawingProperty;
        /// <summary>
        /// Player instance ID mapped to the unscaled time until which ownership lasts; entries are
        /// removed on expiry, on a local paired loadout, or by ForgetPlayer.
        /// </summary>
        private static readonly Dictionary<int, float> OwnershipUntil = new Dictionary<int, float>();
        private static bool _activationLogged;

        /// <summary>
        /// True as soon as the plugin assembly is found, even when no driver type could be
        /// discovered.
        /// </summary>
        internal static bool IsInstalled
        {
            get
            {
                EnsureInitialized();
                return _installed;
            }
        }

        internal static bool IsBowAnimationOwner(Player player)
        {
            EnsureInitialized();
            if (!_installed || player == null) return false;

            int id = player.GetInstanceID();
            bool isLocal = IsLocalPlayer(player);
            // Remote players count as owners only through the driver's Drawing flag; holding a bow
            // counts only for the local player.
            bool bowAnimation = IsDriverDrawing(player) || (isLocal && HasBowAnimationIntent(player));

            if (bowAnimation)
            {
                // Uses unscaled time, so time-scale changes do not stretch or shrink the grace
                // window.
                OwnershipUntil[id] = Time.unscaledTime + BowOwnershipGraceSeconds;
                if (!_activationLogged)
                {
                    string api = _driverType != null ? "BowDrawDriver discovered" : "driver-agnostic bow intent";
                    Plugin.Log.LogInfo("WindstridesBowAnimations compatibility active (" + api +
                        "): Dual Mastery yields bow animation writes without replacing runtimeAnimatorController during Windstride bow ownership.");
                    _activationLogged = true;
                }
                return true;
            }

            // A paired loadout on the local player cancels any remaining grace window immediately.
            if (isLocal && PairedLoadout.TryGet(player, out _))
            {
                OwnershipUntil.Remove(id);
                return false;
            }

            if (OwnershipUntil.TryGetValue(id, out float ownershipUntil))
            {
                if (Time.unscaledTime <= ownershipUntil) return true;
                OwnershipUntil.Remove(id);
            }
            return false;
        }

        internal static void ForgetPlayer(Player player)
        {
            if (player != null) OwnershipUntil.Remove(player.GetInstanceID());
        }

        /// <summary>
        /// Any item using the Bows skill counts, not only items from the Windstride plugin.
        /// </summary>
        private static bool HasBowAnimationIntent(Player player)
        {
            if (player == null) return false;
            // A bow in either hand counts, including hidden (sheathed) items.
            if (IsWindstrideBow(player.m_rightItem) ||
                IsWindstrideBow(player.m_leftItem) ||
                IsWindstrideBow(player.m_hiddenRightItem) ||
                IsWindstrideBow(player.m_hiddenLeftItem))
            {
                return true;
            }
            try { return IsWindstrideBow(player.GetCurrentWeapon()); }
            catch { return false; }
        }

        private static bool IsWindstrideBow(ItemDrop.ItemData item)
        {
            return item?.m_shared != null && item.m_shared.m_skillType == Skills.SkillType.Bows;
        }

        /// <summary>
        /// Reads the driver's Drawing property by reflection; a missing driver, a non-bool value or
        /// any exception reads as not drawing.
        /// </summary>
        private static bool IsDriverDrawing(Player player)
        {
            if (_driverType == null || _drawingProperty == null || player == null) return false;
            try
            {
                Component driver = player.GetComponent(_driverType);
                if (driver == null) return false;
                object value = _drawingProperty.GetValue(driver, null);
                return value is bool b && b;
            }
            catch { return false; }
        }

        /// <summary>
        /// When a local player exists, reference identity decides; when none exists, the player's
        /// network view ownership decides.
        /// </summary>
        private static bool IsLocalPlayer(Player player)
        {
            if (ReferenceEquals(player, Player.m_localPlayer)) return true;
            if (Player.m_localPlayer != null) return false;
            var nview = player.m_nview;
            return nview != null && nview.IsValid() && nview.IsOwner();
        }

        /// <summary>
        /// When no driver type is found, ownership rests on bow-holding intent alone, as the
        /// activation log message reflects.
        /// </summary>
        private static void EnsureInitialized()
        {
            if (_initialized) return;
            _initialized = true;

            Assembly assembly = ResolvePluginAssembly();
            if (assembly == null) return;

            _installed = true;
            try
            {
                Type[] types = GetLoadableTypes(assembly);
                for (int i = 0; i < types.Length; i++)
                {
                    Type type = types[i];
                    if (type == null || !string.Equals(type.Name, KnownDriverTypeName, StringComparison.Ordinal)) continue;
                    _driverType = type;
                    // The Drawing property may be public or non-public; if it is absent,
                    // IsDriverDrawing always returns false.
                    _drawingProperty = type.GetProperty("Drawing", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    break;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug("Windstride diagnostic type discovery failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Three passes, from most to least specific: exact GUID, chainloader key or plugin name
        /// containing "windstride", then any loaded assembly whose name contains it.
        /// </summary>
        private static Assembly ResolvePluginAssembly()
        {
            try
            {
                if (Chainloader.PluginInfos.ContainsKey(PluginGuid))
                {
                    var info = Chainloader.PluginInfos[PluginGuid];
                    if (info != null && info.Instance != null) return info.Instance.GetType().Assembly;
                }
            }
            catch { }

            foreach (KeyValuePair<string, BepInEx.PluginInfo> candidate in Chainloader.PluginInfos)
            {
                try
                {
                    string key = candidate.Key ?? string.Empty;
                    string name = candidate.Value != null && candidate.Value.Metadata != null ? candidate.Value.Metadata.Name ?? string.Empty : string.Empty;
                    if ((key.IndexOf("windstride", StringComparison.OrdinalIgnoreCase) >= 0 ||
                         name.IndexOf("Windstride", StringComparison.OrdinalIgnoreCase) >= 0) &&
                        candidate.Value != null && candidate.Value.Instance != null)
                    {
                        return candidate.Value.Instance.GetType().Assembly;
                    }
                }
                catch { }
            }

            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    string name = asm.GetName().Name ?? string.Empty;
                    if (name.IndexOf("Windstride", StringComparison.OrdinalIgnoreCase) >= 0) return asm;
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// On a partial load failure the types that did load are returned with the nulls removed;
        /// any other failure yields an empty array.
        /// </summary>
        private static Type[] GetLoadableTypes(Assembly assembly)
        {
            if (assembly == null) return new Type[0];
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException ex)
            {
                Type[] loaded = ex.Types;
                int count = 0;
                for (int i = 0; i < loaded.Length; i++) if (loaded[i] != null) count++;
                Type[] result = new Type[count];
                int p = 0;
                for (int i = 0; i < loaded.Length; i++) if (loaded[i] != null) result[p++] = loaded[i];
                return result;
            }
            catch { return new Type[0]; }
        }
    }
}
