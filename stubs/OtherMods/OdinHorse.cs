// Stand-in for the OdinHorse mod: its plug-in and the mounted-attack predicates Dual Mastery's
// bridge looks up (a character counts as mounted while the game has it attached; the lance is
// the right-hand item dropped as "Rae_OdinLance").
using BepInEx;
using UnityEngine;

namespace OdinHorse
{
    [BepInPlugin("Raelaziel.OdinHorse", "OdinHorse", "1.0.0")]
    public class OdinHorsePlugin : BaseUnityPlugin
    {
    }

    public static class MountedAttacks
    {
        public static bool IsMounted(Character character) => character != null && character.IsAttached();

        public static bool HoldsLance(Humanoid humanoid)
        {
            if (humanoid == null || humanoid.m_rightItem == null) return false;
            GameObject prefab = humanoid.m_rightItem.m_dropPrefab;
            return prefab != null && prefab.name == "Rae_OdinLance";
        }
    }
}
