using BepInEx.Bootstrap;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Brivovel.DualMastery.Compatibility
{
    /// <summary>
    /// Finds another mod's assembly for the bridges that discover it by reflection.
    /// </summary>
    internal static class PluginAssemblyLocator
    {
        /// <summary>
        /// Three passes, first match wins: exact plugin GUID, then a plugin key or name containing
        /// one of the names, then any loaded assembly whose name contains the first name. Null when
        /// the mod is absent.
        /// </summary>
        internal static Assembly Resolve(string pluginGuid, params string[] names)
        {
            try
            {
                if (Chainloader.PluginInfos.TryGetValue(pluginGuid, out var info) && info != null && info.Instance != null)
                    return info.Instance.GetType().Assembly;
            }
            catch { }

            foreach (KeyValuePair<string, BepInEx.PluginInfo> candidate in Chainloader.PluginInfos)
            {
                try
                {
                    string key = candidate.Key ?? string.Empty;
                    string name = candidate.Value != null && candidate.Value.Metadata != null ? candidate.Value.Metadata.Name ?? string.Empty : string.Empty;
                    foreach (string wanted in names)
                    {
                        if ((key.IndexOf(wanted, StringComparison.OrdinalIgnoreCase) >= 0 ||
                             name.IndexOf(wanted, StringComparison.OrdinalIgnoreCase) >= 0) &&
                            candidate.Value != null && candidate.Value.Instance != null)
                        {
                            return candidate.Value.Instance.GetType().Assembly;
                        }
                    }
                }
                catch { }
            }

            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    string name = asm.GetName().Name ?? string.Empty;
                    if (name.IndexOf(names[0], StringComparison.OrdinalIgnoreCase) >= 0) return asm;
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// A partial load still yields usable types; the null slots are the types that failed.
        /// </summary>
        internal static Type[] GetLoadableTypes(Assembly assembly)
        {
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { return Array.FindAll(ex.Types, type => type != null); }
            catch { return new Type[0]; }
        }
    }
}
