/*
 * Reads playback-speed factors written as "SPEED" animation events and finds which factor applies
 * at a given time in a clip. GetMarkers scans a clip's events once. It turns each readable SPEED
 * event into a clamped time/factor marker, sorts the markers by time and caches the array by
 * instance ID. TryGetAuthoredSpeedAt then picks the latest marker at or before the queried time.
 * TryReadSpeedFactor is also used by AnimationSpeedEventReceiver, so events fired at runtime and
 * events read from the clip are parsed the same way. Refresh hands the per-player work to an
 * AnimationSpeedLease component and adds one on first use.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Brivovel.DualMastery.Assets
{
    internal static class AnimationPlaybackSpeed
    {
        private sealed class SpeedMarker
        {
            internal float Time;
            internal float Factor;
        }

        /// <summary>
        /// Keyed by clip instance ID. Empty arrays are cached too, so a clip without SPEED events
        /// is scanned only once.
        /// </summary>
        private static readonly Dictionary<int, SpeedMarker[]> MarkerCache = new Dictionary<int, SpeedMarker[]>();
        /// <summary>
        /// Clip IDs already reported in the debug log, so each clip's marker count is logged at
        /// most once.
        /// </summary>
        private static readonly HashSet<int> LoggedClips = new HashSet<int>();

        internal static void Refresh(Player player)
        {
            if (player == null) return;
            var lease = player.GetComponent<AnimationSpeedLease>();
            if (lease == null)
                lease = player.gameObject.AddComponent<AnimationSpeedLease>();
            lease.Refresh(player);
        }

        internal static bool TryGetAuthoredSpeedAt(AnimationClip clip, float clipTime, out float factor)
        {
            factor = 1f;
            if (clip == null) return false;
            var markers = GetMarkers(clip);
            if (markers.Length == 0) return false;
            bool found = false;
            float bestTime = float.MinValue;
            // Markers are sorted by time, so the loop ends on the last marker at or before
            // clipTime, with a 0.0001 tolerance. On equal times the later marker wins. Example:
            // with markers at 0.2 and 0.5, a clipTime of 0.4 returns the 0.2 marker's factor. If
            // no marker is that early, the method returns false with factor 1.
            for (int i = 0; i < markers.Length; i++)
            {
                var marker = markers[i];
                if (marker.Time > clipTime + 0.0001f || marker.Time < bestTime) continue;
                bestTime = marker.Time;
                factor = marker.Factor;
                found = true;
            }
            return found;
        }

        internal static bool TryReadSpeedFactor(AnimationEvent animationEvent, out float factor)
        {
            factor = 1f;
            if (animationEvent == null) return false;

            // Parameters are tried in the order float, string, int, and the first positive one is
            // used.
            if (animationEvent.floatParameter > 0f)
            {
                factor = animationEvent.floatParameter;
                return true;
            }

            var raw = animationEvent.stringParameter;
            if (!string.IsNullOrWhiteSpace(raw)
                && float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed)
                && parsed > 0f)
            {
                factor = parsed;
                return true;
            }

            if (animationEvent.intParameter > 0)
            {
                // Integers above 10 are read as percentages and integers up to 10 as whole
                // multipliers: 150 gives 1.5, and 2 gives 2.
                factor = animationEvent.intParameter > 10
                    ? animationEvent.intParameter / 100f
                    : animationEvent.intParameter;
                return true;
            }

            return false;
        }

        private static SpeedMarker[] GetMarkers(AnimationClip clip)
        {
            int id = clip.GetInstanceID();
            if (MarkerCache.TryGetValue(id, out var cached)) return cached;

            var markers = new List<SpeedMarker>();
            // If reading the events throws, the markers collected so far are still sorted and
            // cached.
            try
            {
                foreach (var animationEvent in clip.events)
                {
                    if (!string.Equals(animationEvent.functionName, "SPEED", StringComparison.OrdinalIgnoreCase)) continue;
                    if (!TryReadSpeedFactor(animationEvent, out float factor)) continue;
                    // Times are clamped into the clip's length and factors into 0.05–5.
                    markers.Add(new SpeedMarker
                    {
                        Time = Mathf.Clamp(animationEvent.time, 0f, Mathf.Max(0f, clip.length)),
                        Factor = Mathf.Clamp(factor, 0.05f, 5f)
                    });
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogDebug("Could not read SPEED events from '" + clip.name + "': " + ex.Message);
            }

            markers.Sort((a, b) => a.Time.CompareTo(b.Time));
            cached = markers.ToArray();
            MarkerCache[id] = cached;
            if (cached.Length > 0 && LoggedClips.Add(id))
                Plugin.Log?.LogDebug("Dual Mastery clip '" + clip.name + "' uses " + cached.Length + " authored SPEED event(s).");
            return cached;
        }
    }
}
