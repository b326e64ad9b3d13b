/*
 * Loads the mod's five motion clips from an asset bundle and a skill icon from a PNG, both
 * embedded as manifest resources, and answers which slot a given clip belongs to. Load clears
 * earlier state, then fills the slot-to-clip map and the icon. Clips loaded from the bundle stay
 * usable after the bundle is unloaded. Before each primary combo clip is stored, its events are
 * rewritten so it has exactly two Hit events plus DualSwing on/off events built from their times,
 * which DualSwingEventReceiver later receives. Slot lookups match either the same clip object or a
 * clip with the same name, ignoring case.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Brivovel.DualMastery.Assets
{
    internal static class ContentPack
    {
        private const string BundleResourceName = "QuaroZa.Resources.quaroza";
        private const string IconResourceName = "QuaroZa.Resources.dualwield.png";
        private const string GuardAsset = "assets/custom/quaroza/animation/bdm_pair_guard.anim";
        private const string PrimaryOneAsset = "assets/custom/quaroza/animation/bdm_pair_combo_b.anim";
        private const string PrimaryTwoAsset = "assets/custom/quaroza/animation/bdm_pair_combo_c.anim";
        private const string PrimaryThreeAsset = "assets/custom/quaroza/animation/bdm_pair_combo_a.anim";
        private const string SpecialAsset = "assets/custom/quaroza/animation/bdm_pair_power.anim";

        private static Sprite _skillIcon;
        /// <summary>
        /// Falls back to FallbackIconFactory while no icon has been loaded.
        /// </summary>
        internal static Sprite SkillIcon => _skillIcon ?? FallbackIconFactory.Get();
        /// <summary>
        /// True only when all five slots are filled.
        /// </summary>
        internal static bool HasMotionSet => Motions.Count == 5;

        private static readonly Dictionary<MotionSlot, AnimationClip> Motions = new Dictionary<MotionSlot, AnimationClip>();

        internal static void Load()
        {
            // Load can be called again; clearing first stops clips or an icon from an earlier load
            // from surviving a later failure.
            Motions.Clear();
            _skillIcon = null;
            LoadEmbeddedMotionBundle();
            LoadEmbeddedIcon();
        }

        internal static bool TryGetMotion(MotionSlot slot, out AnimationClip clip) => Motions.TryGetValue(slot, out clip);

        internal static bool TryGetMotionSlot(AnimationClip clip, out MotionSlot slot)
        {
            // Guard is only a placeholder when false is returned, so callers must check the
            // result.
            slot = MotionSlot.Guard;
            if (clip == null) return false;
            foreach (var pair in Motions)
            {
                var candidate = pair.Value;
                // Name matching also catches other clip objects that share a loaded motion's name.
                // The first matching entry in dictionary order wins.
                if (ReferenceEquals(candidate, clip)
                    || (candidate != null && string.Equals(candidate.name, clip.name, StringComparison.OrdinalIgnoreCase)))
                {
                    slot = pair.Key;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Uses the same matching rule as TryGetMotionSlot but does not report the slot.
        /// </summary>
        internal static bool IsMotionClip(AnimationClip clip)
        {
            if (clip == null) return false;
            foreach (var pair in Motions)
            {
                var candidate = pair.Value;
                if (ReferenceEquals(candidate, clip)) return true;
                if (candidate != null && string.Equals(candidate.name, clip.name, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        private static void LoadEmbeddedMotionBundle()
        {
            var bytes = ReadEmbeddedResource(BundleResourceName);
            if (bytes == null || bytes.Length == 0)
            {
                Plugin.Log.LogError("Embedded animation bundle is missing: " + BundleResourceName);
                return;
            }

            AssetBundle bundle = null;
            try
            {
                bundle = AssetBundle.LoadFromMemory(bytes);
                if (bundle == null)
                {
                    Plugin.Log.LogError("Unity could not open the embedded QuaroZa animation bundle.");
                    return;
                }

                LoadMotion(bundle, MotionSlot.Guard, GuardAsset);
                LoadMotion(bundle, MotionSlot.PrimaryOne, PrimaryOneAsset);
                LoadMotion(bundle, MotionSlot.PrimaryTwo, PrimaryTwoAsset);
                LoadMotion(bundle, MotionSlot.PrimaryThree, PrimaryThreeAsset);
                LoadMotion(bundle, MotionSlot.Special, SpecialAsset);

                if (HasMotionSet)
                    Plugin.Log.LogInfo("Loaded all 5 embedded Dual Mastery animation clips.");
                else
                    Plugin.Log.LogError("Embedded animation bundle is incomplete. Loaded " + Motions.Count + "/5 clips. Available clips: " + DescribeAvailableAnimationClips(bundle));
            }
            catch (Exception ex)
            {
                // Any exception drops the clips already stored, so a partial set is never kept
                // from a failed load.
                Motions.Clear();
                Plugin.Log.LogError("Embedded animation bundle load failed: " + ex.Message);
            }
            finally
            {
                // Unload(false) frees the bundle but keeps the clips already loaded from it
                // usable.
                if (bundle != null)
                    bundle.Unload(false);
            }
        }

        private static void LoadMotion(AssetBundle bundle, MotionSlot slot, string assetPath)
        {
            var clip = bundle.LoadAsset<AnimationClip>(assetPath);
            if (clip == null)
            {
                // If the full asset path does not resolve, falls back to any clip whose name
                // equals the file name without its extension, ignoring case.
                var baseName = Path.GetFileNameWithoutExtension(assetPath);
                var all = bundle.LoadAllAssets<AnimationClip>();
                clip = all.FirstOrDefault(candidate => candidate != null && string.Equals(candidate.name, baseName, StringComparison.OrdinalIgnoreCase));
            }
            if (clip == null)
            {
                Plugin.Log.LogError("Missing embedded AnimationClip for slot '" + slot + "': " + assetPath);
                return;
            }
            // Events are rewritten before the clip is stored, so every stored primary clip already
            // has its final events.
            NormalizeEmbeddedMotionEvents(slot, clip);
            Motions[slot] = clip;
            Plugin.Log.LogInfo("Dual Mastery animation '" + slot + "' -> '" + clip.name + "'.");
        }

        private static void NormalizeEmbeddedMotionEvents(MotionSlot slot, AnimationClip clip)
        {
            // Guard and Special clips keep their own events unchanged.
            if (clip == null || slot == MotionSlot.Guard || slot == MotionSlot.Special)
                return;

            try
            {
                // Works on a copy of the event list; changes take effect only when it is assigned
                // back to clip.events at the end.
                var events = new List<AnimationEvent>(clip.events ?? Array.Empty<AnimationEvent>());
                var hits = new List<AnimationEvent>();
                // Scans backwards so that removing null entries does not skip any element. Hit
                // events in any casing are renamed to exactly "Hit", so the later ordinal
                // comparisons match them.
                for (int i = events.Count - 1; i >= 0; --i)
                {
                    var animationEvent = events[i];
                    if (animationEvent == null) { events.RemoveAt(i); continue; }
                    if (string.Equals(animationEvent.functionName, "Hit", StringComparison.OrdinalIgnoreCase))
                    {
                        animationEvent.functionName = "Hit";
                        hits.Add(animationEvent);
                    }
                }

                // Sorted because the backward scan collected the hits in reverse order.
                hits.Sort((a, b) => a.time.CompareTo(b.time));
                if (hits.Count == 0)
                {
                    // With no hits, two are placed at 32% and 66% of the clip length, at least
                    // 0.05 apart and, where the length allows, 0.02 before the end. Example: a 1.0
                    // clip gets hits at 0.32 and 0.66.
                    float first = Mathf.Max(0.05f, clip.length * 0.32f);
                    float second = Mathf.Max(first + 0.05f, clip.length * 0.66f);
                    var firstHit = NewAnimationEvent("Hit", first);
                    var secondHit = NewAnimationEvent("Hit", Mathf.Min(second, Mathf.Max(first + 0.01f, clip.length - 0.02f)));
                    events.Add(firstHit);
                    events.Add(secondHit);
                    hits.Add(firstHit);
                    hits.Add(secondHit);
                }
                else if (hits.Count == 1)
                {
                    // With one hit, the second is placed 66% of the way from it to the first
                    // TrailOff event, or to 86% of the length if there is none. Example: a hit at
                    // 0.3 in a 1.0 clip gives 0.3 + 0.66 × 0.56 ≈ 0.67, which the clamp keeps
                    // between 0.32 and 0.98.
                    float trailOff = FindEventTime(events, "TrailOff", clip.length * 0.86f);
                    float second = Mathf.Lerp(hits[0].time, Mathf.Max(hits[0].time + 0.05f, trailOff), 0.66f);
                    second = Mathf.Clamp(second, hits[0].time + 0.02f, Mathf.Max(hits[0].time + 0.02f, clip.length - 0.02f));
                    var secondHit = NewAnimationEvent("Hit", second);
                    events.Add(secondHit);
                    hits.Add(secondHit);
                }
                else if (hits.Count > 2)
                {
                    // With more than two hits, only the two earliest are kept. Exactly two hits
                    // need no change.
                    var keep = new HashSet<AnimationEvent> { hits[0], hits[1] };
                    events.RemoveAll(animationEvent => animationEvent != null
                        && string.Equals(animationEvent.functionName, "Hit", StringComparison.Ordinal)
                        && !keep.Contains(animationEvent));
                    hits.RemoveRange(2, hits.Count - 2);
                }

                // Any DualSwing events already in the clip are dropped and rebuilt from the hit
                // times.
                events.RemoveAll(animationEvent => animationEvent != null
                    && string.Equals(animationEvent.functionName, "DualSwing", StringComparison.Ordinal));
                hits.Sort((a, b) => a.time.CompareTo(b.time));
                // Every branch above leaves exactly two hits, so both indexes exist.
                float firstTime = hits[0].time;
                float secondTime = hits[1].time;
                // This clip gets two DualSwing windows, each ending just before a hit;
                // intParameter 1 opens a window and 0 closes it. Example: hits at 0.3 and 0.6 with
                // no TrailOn event give windows 0.165–0.275 and 0.465–0.575.
                if (string.Equals(clip.name, "bdm_pair_combo_b", StringComparison.OrdinalIgnoreCase))
                {
                    float trailOn = FindEventTime(events, "TrailOn", Mathf.Max(0.02f, firstTime * 0.55f));
                    float cleaveOn = Mathf.Clamp(trailOn, 0.01f, Mathf.Max(0.01f, firstTime - 0.02f));
                    float cleaveOff = Mathf.Clamp(firstTime - 0.025f, cleaveOn + 0.01f, firstTime);

                    float pierceOn = Mathf.Lerp(firstTime, secondTime, 0.55f);
                    float pierceOff = Mathf.Max(pierceOn + 0.01f, secondTime - 0.025f);

                    events.Add(NewAnimationEvent("DualSwing", cleaveOn, 1));
                    events.Add(NewAnimationEvent("DualSwing", cleaveOff, 0));
                    events.Add(NewAnimationEvent("DualSwing", pierceOn, 1));
                    events.Add(NewAnimationEvent("DualSwing", pierceOff, 0));
                }
                else
                {
                    // Other combo clips get one window from 0.025 before the first hit to 0.025
                    // before the second. Example: hits at 0.3 and 0.6 give 0.275–0.575.
                    events.Add(NewAnimationEvent("DualSwing", Mathf.Max(0.01f, firstTime - 0.025f), 1));
                    events.Add(NewAnimationEvent("DualSwing", Mathf.Max(firstTime + 0.01f, secondTime - 0.025f), 0));
                }

                // The events are sorted by time before being assigned back to the clip.
                events.Sort((a, b) => a.time.CompareTo(b.time));
                clip.events = events.ToArray();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not normalize events for paired animation '" + clip.name + "': " + ex.Message);
            }
        }

        /// <summary>
        /// Negative times are raised to 0.
        /// </summary>
        private static AnimationEvent NewAnimationEvent(string functionName, float time, int intParameter = 0)
            => new AnimationEvent { functionName = functionName, time = Mathf.Max(0f, time), intParameter = intParameter };

        /// <summary>
        /// Returns the time of the first event with that name, ignoring case, in list order, or the
        /// fallback if none matches.
        /// </summary>
        private static float FindEventTime(List<AnimationEvent> events, string functionName, float fallback)
        {
            for (int i = 0; i < events.Count; ++i)
            {
                var animationEvent = events[i];
                if (animationEvent != null && string.Equals(animationEvent.functionName, functionName, StringComparison.OrdinalIgnoreCase))
                    return animationEvent.time;
            }
            return fallback;
        }

        /// <summary>
        /// Builds the distinct, sorted list of clip names used in the incomplete-bundle error. If
        /// enumeration fails, it returns a placeholder text instead of throwing.
        /// </summary>
        private static string DescribeAvailableAnimationClips(AssetBundle bundle)
        {
            try
            {
                var names = bundle.LoadAllAssets<AnimationClip>()
                    .Where(clip => clip != null)
                    .Select(clip => clip.name)
                    .Where(name => !string.IsNullOrWhiteSpace(name))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                return names.Length == 0 ? "<none>" : string.Join(", ", names);
            }
            catch
            {
                return "<unable to enumerate>";
            }
        }

        private static void LoadEmbeddedIcon()
        {
            byte[] bytes = ReadEmbeddedResource(IconResourceName);
            if (bytes == null || bytes.Length == 0)
            {
                Plugin.Log.LogError("Embedded skill icon is missing: " + IconResourceName);
                return;
            }
            Texture2D tex = null;
            try
            {
                // The 2×2 size is only a starting point; LoadImage resizes the texture to the
                // PNG's own dimensions.
                tex = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "QuaroZa_SkillIconTexture" };
                tex.filterMode = FilterMode.Bilinear;
                tex.wrapMode = TextureWrapMode.Clamp;
                if (!LoadPngWithoutCompileTimeImageConversionReference(tex, bytes))
                {
                    // The texture is destroyed when decoding fails, so it is not left behind.
                    UnityEngine.Object.Destroy(tex);
                    Plugin.Log.LogError("Embedded dualwield.png could not be decoded by Unity ImageConversion.");
                    return;
                }
                // Pixels-per-unit equals the larger side, so the sprite measures one unit along
                // its longer dimension, with a centred pivot.
                _skillIcon = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), Mathf.Max(tex.width, tex.height));
                _skillIcon.name = "QuaroZa_SkillIcon";
                Plugin.Log.LogInfo("Loaded embedded Dual Mastery skill icon.");
            }
            catch (Exception ex)
            {
                if (tex != null)
                    UnityEngine.Object.Destroy(tex);
                Plugin.Log.LogError("Embedded skill icon load failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Calls ImageConversion.LoadImage(Texture2D, byte[], bool) through reflection, so the
        /// ImageConversion module is not needed at build time. It first tries the
        /// assembly-qualified type name, then loads the module assembly by name. It returns false
        /// if the type or method is not found, if the call throws, or if LoadImage reports failure.
        /// </summary>
        private static bool LoadPngWithoutCompileTimeImageConversionReference(Texture2D texture, byte[] bytes)
        {
            try
            {
                var imageConversionType = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule", false);
                if (imageConversionType == null)
                {
                    var imageConversionAssembly = Assembly.Load("UnityEngine.ImageConversionModule");
                    imageConversionType = imageConversionAssembly.GetType("UnityEngine.ImageConversion", false);
                }
                if (imageConversionType == null)
                    return false;

                var method = imageConversionType.GetMethod(
                    "LoadImage",
                    BindingFlags.Public | BindingFlags.Static,
                    null,
                    new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) },
                    null);
                if (method == null)
                    return false;

                // Passing false keeps the texture readable after loading.
                object result = method.Invoke(null, new object[] { texture, bytes, false });
                return result is bool loaded && loaded;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Unity ImageConversion reflection call failed: " + ex.Message);
                return false;
            }
        }

        private static byte[] ReadEmbeddedResource(string resourceName)
        {
            // Resources are read from the assembly that contains Plugin.
            var asm = typeof(Plugin).Assembly;
            using (var stream = asm.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                    return null;
                // Byte arrays are indexed by int, so longer streams are rejected.
                if (stream.Length > int.MaxValue)
                    return null;

                var bytes = new byte[checked((int)stream.Length)];
                int offset = 0;
                // Stream.Read may return fewer bytes than requested, so reading loops until the
                // array is full. A stream that ends early yields null rather than a partly filled
                // array.
                while (offset < bytes.Length)
                {
                    int read = stream.Read(bytes, offset, bytes.Length - offset);
                    if (read <= 0)
                        break;
                    offset += read;
                }
                return offset == bytes.Length ? bytes : null;
            }
        }
    }
}
