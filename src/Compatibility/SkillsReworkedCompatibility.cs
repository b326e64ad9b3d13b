using BepInEx.Bootstrap;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Brivovel.DualMastery.Compatibility
{
    /// <summary>
    /// Optional bridge to SkillsReworked. When it manages the Dual Mastery skill, its effective
    /// level replaces the game's, and its mapping is refreshed after Dual Mastery seeds, raises or
    /// resets the skill. Without the mod, or without one of its members, every call answers false
    /// or does nothing.
    /// </summary>
    internal static class SkillsReworkedCompatibility
    {
        private const string PluginGuid = "M2Valheim.SkillsReworked";

        private static bool _initialized;
        private static MethodInfo _isManagedMethod;
        private static MethodInfo _tryGetLevelMethod;
        private static MethodInfo _refreshMappingMethod;

        internal static bool IsManaged(Skills.SkillType type)
        {
            EnsureInitialized();
            return TryInvoke(_isManagedMethod, new object[] { type }, out object result) &&
                   result is bool managed && managed;
        }

        /// <summary>
        /// Level is on SkillsReworked's 0..100 scale. It stays 0 whenever false is returned.
        /// </summary>
        internal static bool TryGetEffectiveSkillLevel(Player player, Skills.SkillType type, out float level)
        {
            level = 0f;
            EnsureInitialized();
            if (player == null) return false;

            // The out argument comes back in args[2] after the call.
            object[] args = { player, type, 0f };
            if (!TryInvoke(_tryGetLevelMethod, args, out object result) || !(result is bool found) || !found)
            {
                return false;
            }
            if (!(args[2] is float value)) return false;
            level = value;
            return true;
        }

        internal static void RefreshMapping(Player player)
        {
            EnsureInitialized();
            if (player == null) return;
            TryInvoke(_refreshMappingMethod, new object[] { player }, out _);
        }

        /// <summary>
        /// A missing member or anything it throws reads as "absent"; the throw is logged at debug
        /// level only.
        /// </summary>
        private static bool TryInvoke(MethodInfo method, object[] args, out object result)
        {
            result = null;
            if (method == null) return false;
            try
            {
                result = method.Invoke(null, args);
                return true;
            }
            catch (TargetInvocationException ex)
            {
                Exception root = ex.InnerException ?? ex;
                Plugin.Log.LogDebug("SkillsReworked compatibility call " + method.Name + " failed: " + root.Message);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug("SkillsReworked compatibility call " + method.Name + " failed: " + ex.Message);
            }
            return false;
        }

        private static void EnsureInitialized()
        {
            if (_initialized) return;
            // Set before discovery, so a failed lookup is not retried; the result holds for the
            // rest of the process.
            _initialized = true;

            Assembly assembly = ResolvePluginAssembly();
            if (assembly == null) return;

            try
            {
                Type[] types = GetLoadableTypes(assembly);
                _isManagedMethod = FindStaticMethod(types, "IsManaged", typeof(bool),
                    new[] { typeof(Skills.SkillType) });
                _tryGetLevelMethod = FindStaticMethod(types, "TryGetEffectiveSkillLevel", typeof(bool),
                    new[] { typeof(Player), typeof(Skills.SkillType), typeof(float).MakeByRefType() });
                _refreshMappingMethod = FindStaticMethod(types, "RefreshMapping", null,
                    new[] { typeof(Player) });
                Plugin.Log.LogDebug(
                    "SkillsReworked compatibility discovered IsManaged=" + (_isManagedMethod != null ? "yes" : "no") +
                    ", TryGetEffectiveSkillLevel=" + (_tryGetLevelMethod != null ? "yes" : "no") +
                    ", RefreshMapping=" + (_refreshMappingMethod != null ? "yes" : "no") + ".");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning(
                    "SkillsReworked compatibility discovery failed; its skill mapping will be ignored. Reason: " + ex.Message);
            }
        }

        /// <summary>
        /// First public static method of that name and exact parameter list, across all types.
        /// A null returnType accepts any return type.
        /// </summary>
        private static MethodInfo FindStaticMethod(Type[] types, string name, Type returnType, Type[] parameters)
        {
            for (int i = 0; i < types.Length; i++)
            {
                try
                {
                    MethodInfo method = types[i].GetMethod(
                        name, BindingFlags.Public | BindingFlags.Static, null, parameters, null);
                    if (method != null && (returnType == null || method.ReturnType == returnType)) return method;
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogDebug("SkillsReworked member lookup skipped " + types[i].FullName + ": " + ex.Message);
                }
            }
            return null;
        }

        /// <summary>
        /// Three passes, first match wins: exact plugin GUID, then a plugin key or name containing
        /// the mod name, then any loaded assembly with that name.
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
                    if ((key.IndexOf("SkillsReworked", StringComparison.OrdinalIgnoreCase) >= 0 ||
                         name.IndexOf("SkillsReworked", StringComparison.OrdinalIgnoreCase) >= 0 ||
                         name.IndexOf("Skills Reworked", StringComparison.OrdinalIgnoreCase) >= 0) &&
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
                    if (name.IndexOf("SkillsReworked", StringComparison.OrdinalIgnoreCase) >= 0) return asm;
                }
                catch { }
            }
            return null;
        }

        private static Type[] GetLoadableTypes(Assembly assembly)
        {
            if (assembly == null) return new Type[0];
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException ex)
            {
                // A partial load still yields usable types; the null slots are the types that
                // failed to load.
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
