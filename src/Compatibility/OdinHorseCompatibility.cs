/*
 * Uses reflection against the OdinHorse plugin assembly, if one is loaded, to decide whether that
 * plugin currently owns a player's mounted animation, and whether an item is the lance prefab it
 * reserves. The first public call runs a one-time discovery. It resolves the assembly from
 * BepInEx's plugin table or the AppDomain, then looks up static bool predicates by exact signature
 * and, failing that, by name across all loadable types. Later queries run those predicates in a
 * fixed priority order and end with Valheim's attached state. All state is static and shared, and
 * results are cached for the current frame only.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Brivovel.DualMastery.Compatibility
{
    /// <summary>
    /// Optional runtime bridge for OdinHorse mounted-combat animation ownership.
    ///
    /// OdinHorse owns the mounted animator and its mounted aim while a mounted
    /// attack is active.  Dual Mastery can still safely author gameplay effects
    /// associated with a mounted shot, but it must not simultaneously start its
    /// off-hand animation/aim controller during that ownership window.
    /// </summary>
    internal static class OdinHorseCompatibility
    {
        /// <summary>
        /// Exact key tried first in the BepInEx plugin table; the later resolution stages fall back
        /// to substring matches on "OdinHorse".
        /// </summary>
        private const string PluginGuid = "Raelaziel.OdinHorse";
        private const string MountedAttacksTypeName = "OdinHorse.MountedAttacks";
        private const string JoustingLancePrefabName = "Rae_OdinLance";

        /// <summary>
        /// Names accepted as mounted predicates during the name-only scan; the exact-signature pass
        /// looks only for the first two.
        /// </summary>
        private static readonly string[] MountedPredicateNames =
        {
            "IsMounted",
            "IsRidingHorse",
            "IsRiding",
            "IsMountedPlayer"
        };

        /// <summary>
        /// Filled once by EnsureInitialized and read on every evaluation; controller predicates are
        /// checked before mounted ones.
        /// </summary>
        private static readonly List<MethodInfo> MountedPredicates = new List<MethodInfo>();
        private static readonly List<MethodInfo> ControllerPredicates = new List<MethodInfo>();

        /// <summary>
        /// _initialized guards the one-time discovery. _installed stays false for the whole process
        /// if no OdinHorse assembly was found, which makes both internal queries return false.
        /// </summary>
        private static bool _initialized;
        private static bool _installed;
        private static Assembly _assembly;
        private static MethodInfo _playerIsAttachedMethod;
        private static MethodInfo _holdsLancePredicate;
        private static bool _activationLogged;
        private static bool _fallbackLogged;
        /// <summary>
        /// One-entry cache keyed by player instance id and Unity frame number.
        /// </summary>
        private static int _cachedPlayerId;
        private static int _cachedFrame = -1;
        private static bool _cachedValue;

        /// <summary>
        /// Returns whether OdinHorse should be treated as owning the player's animator and aim
        /// right now. Only a cached true is reused. A cached false is re-evaluated, so a player who
        /// becomes mounted later in the same frame is seen at once.
        /// </summary>
        internal static bool IsMountedAnimationOwner(Player player)
        {
            EnsureInitialized();
            if (!_installed || player == null)
            {
                return false;
            }

            int playerId = player.GetInstanceID();
            int frame = Time.frameCount;
            // Example: the same player queried twice in frame 120 after a true result skips all
            // reflection the second time. A different player in that frame re-evaluates and
            // overwrites the single cache entry.
            if (_cachedPlayerId == playerId && _cachedFrame == frame && _cachedValue)
            {
                return true;
            }

            bool value = EvaluateMountedOwnership(player);
            _cachedPlayerId = playerId;
            _cachedFrame = frame;
            _cachedValue = value;
            // The activation message is logged once per process, on the first true result.
            if (value && !_activationLogged)
            {
                Plugin.Log.LogInfo(
                    "OdinHorse compatibility active: mounted combat keeps exclusive animator/aim ownership while Dual Mastery retains paired gameplay logic.");
                _activationLogged = true;
            }

            return value;
        }

        /// <summary>
        /// Compares the item's drop prefab name ordinally and case-sensitively against the lance
        /// name. Returns false when OdinHorse is absent, even if an item with that name exists.
        /// </summary>
        internal static bool IsReservedPairWeapon(ItemDrop.ItemData item)
        {
            EnsureInitialized();
            if (!_installed || item == null || item.m_dropPrefab == null)
            {
                return false;
            }

            return string.Equals(
                item.m_dropPrefab.name,
                JoustingLancePrefabName,
                StringComparison.Ordinal);
        }

        /// <summary>
        /// Checks sources in priority order and returns at the first one that reports true:
        /// controller predicates, the lance predicate gated on attachment, mounted predicates, then
        /// the attached state itself. A predicate that cannot be invoked or that throws counts as
        /// not true, and the next source is tried.
        /// </summary>
        private static bool EvaluateMountedOwnership(Player player)
        {
            for (int i = 0; i < ControllerPredicates.Count; i++)
            {
                if (TryInvokePredicate(ControllerPredicates[i], player, out bool value) && value)
                {
                    return true;
                }
            }

            // A lance can remain equipped after the dismount sequence begins.
            // Treat a detached player as dismounted before accepting that
            // weapon-based predicate, so Dual Mastery cleans up immediately.
            if (_holdsLancePredicate != null && IsPlayerAttached(player) &&
                TryInvokePredicate(_holdsLancePredicate, player, out bool holdsLance) &&
                holdsLance)
            {
                return true;
            }

            for (int i = 0; i < MountedPredicates.Count; i++)
            {
                if (TryInvokePredicate(MountedPredicates[i], player, out bool value) && value)
                {
                    return true;
                }
            }

            // Valheim's attached state is used as a fallback that does not
            // rely on a predicate name.
            if (IsPlayerAttached(player))
            {
                // The warning is written once, and only when discovery found neither controller
                // nor mounted predicates. The fallback returns true for any attached player either
                // way.
                if (!_fallbackLogged && ControllerPredicates.Count == 0 && MountedPredicates.Count == 0)
                {
                    Plugin.Log.LogWarning(
                        "OdinHorse is installed but its mounted animation predicates were not found. " +
                        "Dual Mastery is using Valheim's attached-state fallback to avoid controller conflicts.");
                    _fallbackLogged = true;
                }
                return true;
            }

            return false;
        }

        /// <summary>
        /// Invokes a static bool method, filling each parameter from the player by its declared
        /// type. Player, Humanoid or Character get the player, Animator gets its animator, a
        /// RuntimeAnimatorController subtype gets the animator's current controller, and GameObject
        /// gets its game object. Returns false, with value false, when the method is unusable, a
        /// parameter type is unsupported, a needed animator is missing, or invocation throws; true
        /// means value holds the method's result.
        /// </summary>
        private static bool TryInvokePredicate(MethodInfo method, Player player, out bool value)
        {
            value = false;
            // Instance methods are rejected because the call passes no target object.
            if (method == null || player == null || method.IsStatic == false ||
                method.ReturnType != typeof(bool))
            {
                return false;
            }

            try
            {
                ParameterInfo[] parameters = method.GetParameters();
                object[] args = parameters.Length == 0
                    ? Array.Empty<object>()
                    : new object[parameters.Length];

                for (int i = 0; i < parameters.Length; i++)
                {
                    Type parameterType = parameters[i].ParameterType;
                    if (parameterType == typeof(Player) || parameterType == typeof(Humanoid) ||
                        parameterType == typeof(Character))
                    {
                        args[i] = player;
                    }
                    else if (parameterType == typeof(Animator))
                    {
                        if (player.m_animator == null)
                        {
                            return false;
                        }
                        args[i] = player.m_animator;
                    }
                    else if (typeof(RuntimeAnimatorController).IsAssignableFrom(parameterType))
                    {
                        if (player.m_animator == null || player.m_animator.runtimeAnimatorController == null)
                        {
                            return false;
                        }

                        RuntimeAnimatorController controller = player.m_animator.runtimeAnimatorController;
                        // A predicate typed for a narrower controller class is skipped rather than
                        // called with a mismatched argument, which would make Invoke throw.
                        if (!parameterType.IsInstanceOfType(controller))
                        {
                            return false;
                        }
                        args[i] = controller;
                    }
                    else if (parameterType == typeof(GameObject))
                    {
                        args[i] = player.gameObject;
                    }
                    else
                    {
                        // No other parameter type can be supplied from a player, so the predicate
                        // is treated as not applicable.
                        return false;
                    }
                }

                // A null target is valid here because only static methods get this far.
                object result = method.Invoke(null, args);
                if (result is bool boolResult)
                {
                    value = boolResult;
                    return true;
                }
            }
            catch (TargetInvocationException ex)
            {
                // Reflection wraps exceptions thrown by the predicate itself, and the inner
                // exception carries the useful message. Failures are logged only at debug level
                // because this can run every frame.
                Exception root = ex.InnerException ?? ex;
                Plugin.Log.LogDebug(
                    "OdinHorse compatibility predicate failed: " + root.Message);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug(
                    "OdinHorse compatibility predicate failed: " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Calls Player.IsAttached through the method handle resolved at initialization. A missing
        /// method, a null player or any exception reads as not attached.
        /// </summary>
        private static bool IsPlayerAttached(Player player)
        {
            if (_playerIsAttachedMethod == null || player == null)
            {
                return false;
            }

            try
            {
                object result = _playerIsAttachedMethod.Invoke(player, null);
                return result is bool attached && attached;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Sets _initialized before any lookup, so a failed or partial discovery is never retried.
        /// The predicate lists stay as first filled for the rest of the process.
        /// </summary>
        private static void EnsureInitialized()
        {
            if (_initialized)
            {
                return;
            }

            _initialized = true;
            _assembly = ResolvePluginAssembly();
            if (_assembly == null)
            {
                return;
            }

            // _installed is set as soon as the assembly exists, even if no predicate is found
            // later, so the attached-state fallback still applies.
            _installed = true;
            _playerIsAttachedMethod = AccessTools.Method(
                typeof(Player),
                "IsAttached",
                Type.EmptyTypes);

            try
            {
                // First pass looks for exact signatures on the known type, for example
                // IsOurController(RuntimeAnimatorController) and IsRidingHorse(Player), each
                // required to return bool.
                Type mountedAttacks = _assembly.GetType(
                    MountedAttacksTypeName,
                    throwOnError: false);
                if (mountedAttacks != null)
                {
                    AddExactBoolPredicate(
                        ControllerPredicates,
                        mountedAttacks,
                        "IsOurController",
                        new[] { typeof(RuntimeAnimatorController) });
                    AddExactBoolPredicate(
                        MountedPredicates,
                        mountedAttacks,
                        "IsMounted",
                        new[] { typeof(Character) });
                    AddExactBoolPredicate(
                        MountedPredicates,
                        mountedAttacks,
                        "IsRidingHorse",
                        new[] { typeof(Player) });
                    _holdsLancePredicate = FindExactBoolPredicate(
                        mountedAttacks,
                        "HoldsLance",
                        new[] { typeof(Humanoid) });
                }

                // The name scan runs when either list is still empty. It only adds to an empty
                // list, so a list already filled by the exact pass is left untouched.
                if (ControllerPredicates.Count == 0 || MountedPredicates.Count == 0)
                {
                    DiscoverFallbackPredicates();
                }

                Plugin.Log.LogDebug(
                    "OdinHorse compatibility discovered " +
                    MountedPredicates.Count.ToString() + " mounted predicate(s), " +
                    ControllerPredicates.Count.ToString() + " controller predicate(s), lance=" +
                    (_holdsLancePredicate != null ? "yes" : "no") + ".");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning(
                    "OdinHorse compatibility discovery failed; mounted fallback will be used when possible. Reason: " +
                    ex.Message);
            }
        }

        /// <summary>
        /// Adds the found method unless it is null or already present, keeping each list free of
        /// duplicates.
        /// </summary>
        private static void AddExactBoolPredicate(
            List<MethodInfo> target,
            Type type,
            string name,
            Type[] parameters)
        {
            MethodInfo method = FindExactBoolPredicate(type, name, parameters);
            if (method != null && !target.Contains(method))
            {
                target.Add(method);
            }
        }

        private static MethodInfo FindExactBoolPredicate(
            Type type,
            string name,
            Type[] parameters)
        {
            if (type == null)
            {
                return null;
            }

            try
            {
                // GetMethod with an explicit parameter array matches only that exact signature,
                // public or non-public, static only.
                MethodInfo method = type.GetMethod(
                    name,
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static,
                    null,
                    parameters,
                    null);
                return method != null && method.ReturnType == typeof(bool) ? method : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Scans every static method of every loadable type in the OdinHorse assembly and fills
        /// only lists that are still empty. Because the emptiness checks run per method, each list
        /// receives at most one method here: the first match in type and method enumeration order.
        /// </summary>
        private static void DiscoverFallbackPredicates()
        {
            Type[] types = GetLoadableTypes(_assembly);
            for (int typeIndex = 0; typeIndex < types.Length; typeIndex++)
            {
                Type type = types[typeIndex];
                if (type == null)
                {
                    continue;
                }

                MethodInfo[] methods;
                try
                {
                    methods = type.GetMethods(
                        BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                }
                catch
                {
                    continue;
                }

                for (int methodIndex = 0; methodIndex < methods.Length; methodIndex++)
                {
                    MethodInfo method = methods[methodIndex];
                    if (method == null || method.ReturnType != typeof(bool))
                    {
                        continue;
                    }

                    // A method named IsOurController goes to the controller list with no parameter
                    // check. TryInvokePredicate later rejects it if its parameters cannot be
                    // supplied.
                    if (ControllerPredicates.Count == 0 &&
                        string.Equals(method.Name, "IsOurController", StringComparison.Ordinal))
                    {
                        ControllerPredicates.Add(method);
                        continue;
                    }

                    if (MountedPredicates.Count == 0)
                    {
                        for (int nameIndex = 0; nameIndex < MountedPredicateNames.Length; nameIndex++)
                        {
                            if (string.Equals(
                                    method.Name,
                                    MountedPredicateNames[nameIndex],
                                    StringComparison.Ordinal))
                            {
                                MountedPredicates.Add(method);
                                break;
                            }
                        }
                    }

                    // Unlike the other names, HoldsLance is accepted only with a single Player,
                    // Humanoid or Character parameter.
                    if (_holdsLancePredicate == null &&
                        string.Equals(method.Name, "HoldsLance", StringComparison.Ordinal))
                    {
                        ParameterInfo[] parameters = method.GetParameters();
                        if (parameters.Length == 1 &&
                            (parameters[0].ParameterType == typeof(Humanoid) ||
                             parameters[0].ParameterType == typeof(Player) ||
                             parameters[0].ParameterType == typeof(Character)))
                        {
                            _holdsLancePredicate = method;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Tries three sources in order and returns the first assembly found. These are the exact
        /// GUID entry in the BepInEx plugin table, then any plugin whose GUID or display name
        /// contains "OdinHorse" or "Odin Horse" ignoring case, then any loaded assembly whose name
        /// contains "OdinHorse". Returns null when none match.
        /// </summary>
        private static Assembly ResolvePluginAssembly()
        {
            try
            {
                if (BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(PluginGuid))
                {
                    BepInEx.PluginInfo info = BepInEx.Bootstrap.Chainloader.PluginInfos[PluginGuid];
                    if (info != null && info.Instance != null)
                    {
                        return info.Instance.GetType().Assembly;
                    }
                }
            }
            catch
            {
                // Older/reordered plugin loading states can safely fall through
                // to assembly discovery below.
            }

            foreach (KeyValuePair<string, BepInEx.PluginInfo> pair in
                     BepInEx.Bootstrap.Chainloader.PluginInfos)
            {
                try
                {
                    string guid = pair.Key ?? string.Empty;
                    string name = pair.Value != null && pair.Value.Metadata != null
                        ? (pair.Value.Metadata.Name ?? string.Empty)
                        : string.Empty;
                    // Both plugin-table stages require a live plugin instance, since the assembly
                    // is taken from that instance's type.
                    if ((guid.IndexOf("OdinHorse", StringComparison.OrdinalIgnoreCase) >= 0 ||
                         name.IndexOf("OdinHorse", StringComparison.OrdinalIgnoreCase) >= 0 ||
                         name.IndexOf("Odin Horse", StringComparison.OrdinalIgnoreCase) >= 0) &&
                        pair.Value != null && pair.Value.Instance != null)
                    {
                        return pair.Value.Instance.GetType().Assembly;
                    }
                }
                catch
                {
                    // A malformed third-party metadata entry should not disable
                    // the rest of compatibility discovery.
                }
            }

            // This last stage finds the plugin's assembly when no plugin-table entry yielded a
            // usable instance.
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < assemblies.Length; i++)
            {
                Assembly assembly = assemblies[i];
                try
                {
                    string assemblyName = assembly.GetName().Name ?? string.Empty;
                    if (assemblyName.IndexOf("OdinHorse", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return assembly;
                    }
                }
                catch
                {
                    // Ignore incompletely initialized runtime assemblies.
                }
            }

            return null;
        }

        /// <summary>
        /// Returns all types of the assembly or, when some fail to load, only those that did. Never
        /// returns null.
        /// </summary>
        private static Type[] GetLoadableTypes(Assembly assembly)
        {
            if (assembly == null)
            {
                return Array.Empty<Type>();
            }

            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                // Types holds null in the slots of types that failed to load. Example: [A, null,
                // B] counts 2 and compacts to [A, B].
                Type[] loaded = ex.Types;
                int count = 0;
                for (int i = 0; i < loaded.Length; i++)
                {
                    if (loaded[i] != null)
                    {
                        count++;
                    }
                }

                Type[] result = new Type[count];
                int write = 0;
                for (int i = 0; i < loaded.Length; i++)
                {
                    if (loaded[i] != null)
                    {
                        result[write++] = loaded[i];
                    }
                }
                return result;
            }
        }
    }
}
