// The game's part, done here on the stand-ins: BepInEx's chainloader, the start menu, the local
// player with what the game's player carries, a camera, a training dummy and the frames that run.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace QuaroZa.Example
{
    /// <summary>
    /// Loads plug-ins through the chainloader, sets up localization and the start menu, and spawns
    /// the player and the dummy. It also runs frames while describing the animator and the weapon
    /// trails.
    /// </summary>
    public static class World
    {
        /// <summary>
        /// Keys match ignoring case, so Main accepts "--with odinhorse", and that same spelling
        /// still finds the type in Start.
        /// </summary>
        public static readonly Dictionary<string, Type> OtherMods = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase)
        {
            ["OdinHorse"] = typeof(OdinHorse.OdinHorsePlugin),
            ["Windstride"] = typeof(Windstride.WindstridePlugin),
            ["BetterArchery"] = typeof(BetterArchery.BetterArcheryPlugin),
            ["SkillsReworked"] = typeof(SkillsReworked.SkillsReworkedPlugin),
        };

        /// <summary>
        /// A comma-separated table: a header of key and language names, then one row per key with a
        /// text for each language. For example, skill_axes is Axes in English and Äxte in German.
        /// </summary>
        private const string GameWords =
            "key,English,German\n" +
            "skill_swords,Swords,Schwerter\nskill_knives,Knives,Messer\nskill_clubs,Clubs,Keulen\nskill_polearms,Polearms,Stangenwaffen\n" +
            "skill_spears,Spears,Speere\nskill_blocking,Blocking,Blocken\nskill_axes,Axes,Äxte\nskill_bows,Bows,Bögen\nskill_unarmed,Unarmed,Unbewaffnet";

        /// <summary>
        /// Sets the game root (BepInEx/config under it), installs the shipped translations and loads
        /// the named other mods, then QuaroZa, through the chainloader. Returns QuaroZa's plug-in.
        /// </summary>
        public static BaseUnityPlugin Start(string gameRoot, IEnumerable<string> otherMods)
        {
            // The game root is set first, because the config folder used below lies under it.
            Paths.GameRootPath = gameRoot;
            string translations = Path.Combine(Paths.ConfigPath, "QuaroZa-translation");
            Directory.CreateDirectory(translations);
            // The shipped JSON translations are copied from the build folder into
            // config/QuaroZa-translation, overwriting older copies. A build without that folder
            // makes GetFiles throw.
            foreach (string file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "QuaroZa-translation"), "*.json"))
                File.Copy(file, Path.Combine(translations, Path.GetFileName(file)), true);
            // QuaroZa's Plugin type is appended after the chosen mods, so they load first, and the
            // last plug-in returned is handed back as QuaroZa's.
            Type[] types = otherMods.Select(name => OtherMods[name]).Append(typeof(Brivovel.DualMastery.Plugin)).ToArray();
            return Chainloader.LoadPlugins(types).Last();
        }

        /// <summary>Sets up the language and builds the start menu, as the game does on launch.</summary>
        public static void SetupLanguage(string language)
        {
            // The table is added only on the first call, so the language command can switch
            // languages without adding it twice.
            if (Localization.instance.m_languageFiles.Count == 0) Localization.instance.m_languageFiles.Add(GameWords);
            Localization.instance.SetupLanguage(language);
            // Each call, the language command included, makes a new FejdStartup object; earlier
            // ones are not destroyed.
            new GameObject("FejdStartup").AddComponent<FejdStartup>().SetupGui();
        }

        /// <summary>The local player, owned, with its animator, equipment and inventory, a camera and a training dummy.</summary>
        public static Player Spawn(out Character dummy)
        {
            if (Console.instance == null) new GameObject("Console").AddComponent<Console>();
            GameCamera camera = new GameObject("Camera").AddComponent<GameCamera>();
            camera.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
            dummy = new GameObject("Training dummy").AddComponent<Character>();
            dummy.m_health = 1000f;

            var gameObject = new GameObject("Player");
            var visual = new GameObject("Visual");
            // The animator and CharacterAnimEvent share the Visual child, because the animator
            // sends its events, such as Hit, only to components on its own GameObject.
            visual.transform.parent = gameObject.transform;
            visual.AddComponent<Animator>().runtimeAnimatorController = PlayerController();
            visual.AddComponent<CharacterAnimEvent>();
            gameObject.AddComponent<ZNetView>();
            gameObject.AddComponent<Rigidbody>();
            gameObject.AddComponent<ZSyncAnimation>();
            gameObject.AddComponent<VisEquipment>();
            Player player = gameObject.AddComponent<Player>();
            Player.m_localPlayer = player;
            foreach (ItemDrop.ItemData item in Items()) player.GetInventory().AddItem(item);
            // Only Swords starts at level 20; the dictionary names no other skill.
            player.Load(new Dictionary<Skills.SkillType, float> { [Skills.SkillType.Swords] = 20f });
            return player;
        }

        /// <summary>
        /// The null-trigger state is the looping idle. The states swing0 to swing2 give one state
        /// per chain level of Swing's attack, and the other triggers match the m_attackAnimation
        /// names used in Items.
        /// </summary>
        private static RuntimeAnimatorController PlayerController()
        {
            var controller = new RuntimeAnimatorController { name = "player_controller" };
            controller.AddState(null, Clip("fight idle", 1f));
            // Hit times lie within each clip: attack1 lasts 0.8 s and hits at 0.4 s. Bow fire has
            // no hit times, so it sends no Hit event.
            controller.AddState("swing0", Clip("attack1", 0.8f, 0.4f));
            controller.AddState("swing1", Clip("attack2", 0.8f, 0.45f));
            controller.AddState("swing2", Clip("attack3", 1f, 0.5f));
            controller.AddState("secondary", Clip("sword_secondary", 1.2f, 0.6f));
            controller.AddState("battleaxe", Clip("battleaxe swing", 1.4f, 0.7f));
            controller.AddState("bow_fire", Clip("bow fire", 0.9f));
            return controller;
        }

        /// <summary>
        /// Each number in hits becomes a Hit event at that time in seconds; with no numbers, the
        /// clip has no events.
        /// </summary>
        private static AnimationClip Clip(string name, float length, params float[] hits) => new AnimationClip
        {
            name = name,
            length = length,
            events = hits.Select(time => new AnimationEvent { functionName = "Hit", time = time }).ToArray()
        };

        private static IEnumerable<ItemDrop.ItemData> Items()
        {
            const ItemDrop.ItemData.ItemType OneHanded = ItemDrop.ItemData.ItemType.OneHandedWeapon;
            yield return Item("IronSword", OneHanded, Skills.SkillType.Swords, 40f, Swing(10f), Secondary(20f));
            yield return Item("BronzeSword", OneHanded, Skills.SkillType.Swords, 30f, Swing(8f), Secondary(16f));
            yield return Item("Axe", OneHanded, Skills.SkillType.Axes, 35f, Swing(9f), Secondary(18f));
            yield return Item("Club", OneHanded, Skills.SkillType.Clubs, 28f, Swing(8f), null);
            yield return Item("Knife", OneHanded, Skills.SkillType.Knives, 18f, Swing(5f), null);
            yield return Item("Spear", OneHanded, Skills.SkillType.Spears, 32f, Swing(9f), null);
            // Only the lance gets a drop prefab name that differs from its item name.
            ItemDrop.ItemData lance = Item("Lance", OneHanded, Skills.SkillType.Polearms, 45f, Swing(12f), null);
            lance.m_dropPrefab.name = "Rae_OdinLance";
            yield return lance;
            // The shield has no primary or secondary attack and zero damage.
            yield return Item("Shield", ItemDrop.ItemData.ItemType.Shield, Skills.SkillType.Blocking, 0f, null, null);
            yield return Item("Torch", ItemDrop.ItemData.ItemType.Torch, Skills.SkillType.Clubs, 5f, Swing(5f), null);
            yield return Item("Battleaxe", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.Axes, 60f,
                new Attack { m_attackAnimation = "battleaxe", m_attackStamina = 20f }, null);
            yield return Item("Bow", ItemDrop.ItemData.ItemType.Bow, Skills.SkillType.Bows, 30f,
                new Attack { m_attackAnimation = "bow_fire", m_attackStamina = 8f }, null);
        }

        private static Attack Swing(float stamina) =>
            new Attack { m_attackAnimation = "swing", m_attackChainLevels = 3, m_attackStamina = stamina, m_attackType = Attack.AttackType.Vertical };

        private static Attack Secondary(float stamina) =>
            new Attack { m_attackAnimation = "secondary", m_attackStamina = stamina, m_damageMultiplier = 1.5f };

        /// <summary>
        /// Force and stagger come from damage: IronSword's 40 gives force 20 and stagger 10. Each
        /// item also gets its own drop prefab GameObject, named after the item.
        /// </summary>
        private static ItemDrop.ItemData Item(string name, ItemDrop.ItemData.ItemType type, Skills.SkillType skill, float damage, Attack attack, Attack secondary) =>
            new ItemDrop.ItemData
            {
                m_shared = new ItemDrop.ItemData.SharedData
                {
                    m_name = name, m_itemType = type, m_skillType = skill, m_damage = damage,
                    m_attackForce = damage / 2f, m_stagger = damage / 4f, m_attack = attack, m_secondaryAttack = secondary
                },
                m_dropPrefab = new GameObject(name)
            };

        /// <summary>
        /// Case is ignored and the first match wins. An empty or unknown name gives null, which
        /// Program's when guards send to the default branch.
        /// </summary>
        public static ItemDrop.ItemData FindItem(Player player, string name) =>
            player.GetInventory().GetAllItems().FirstOrDefault(i => string.Equals(i.m_shared.m_name, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Runs frames of 1/30 s until the player's attack has played out (at least one frame),
        /// telling the attack's first frame and each change of the animator's clip and speed and of the weapons' trails.
        /// </summary>
        public static void RunFrames(Player player, Action<string> tell = null)
        {
            // If an attack is already running, last starts as null, so the first frame is always
            // reported. Otherwise, the first frame is reported only if something changed.
            string last = player.m_currentAttack != null ? null : Describe(player);
            // The first frame always runs. More frames follow only while an attack is current,
            // capped at 600 frames, which is 20 s at 1/30 s each.
            for (int frame = 0; frame == 0 || (player.m_currentAttack != null && frame < 600); frame++)
            {
                Engine.RunFrame(1f / 30f);
                string now = Describe(player);
                // Unchanged descriptions are skipped, so the output lists only changes, each
                // stamped with the game time.
                if (now != last) tell?.Invoke($"  t={Time.time:0.000}s {now}");
                last = now;
            }
        }

        private static string Describe(Player player)
        {
            if (player == null) return string.Empty;
            var clips = new List<AnimatorClipInfo>();
            player.m_animator.GetCurrentAnimatorClipInfo(0, clips);
            return $"clip '{(clips.Count > 0 ? clips[0].clip.name : "-")}' at speed {player.m_animator.speed:0.00}; trails main {Trail(player.m_visEquipment.m_rightItemInstance)}, off-hand {Trail(player.m_visEquipment.m_leftItemInstance)}";
        }

        /// <summary>
        /// Inactive trails count too. A dash means no item in that hand; "off" means an item whose
        /// trails are all off, or which has none.
        /// </summary>
        private static string Trail(GameObject item) =>
            item == null ? "-" : item.GetComponentsInChildren<MeleeWeaponTrail>(true).Any(t => t.Emit) ? "on" : "off";
    }
}
