using System;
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

            Assembly assembly = PluginAssemblyLocator.Resolve(PluginGuid, "SkillsReworked", "Skills Reworked");
            if (assembly == null) return;

            try
            {
                Type[] types = PluginAssemblyLocator.GetLoadableTypes(assembly);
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
    }
}
