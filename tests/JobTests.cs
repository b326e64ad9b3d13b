/*
 * Tests the dual-wield plug-in end to end against the example game host. Each test gets a player
 * holding a paired loadout from Game.Pair, drives equips, attacks and frames, then reads hands,
 * stamina, skill levels, animator state or printed hit lines. Some tests run the example program
 * with a list of commands and split its output on "\n> ", so block 0 is start-up text and block n
 * is the reply to the n-th command. Shared engine state such as Harmony patches, held keys,
 * settings and Paths is changed only inside try/finally or using blocks, so later tests see it as
 * it was.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using Brivovel.DualMastery;
using Brivovel.DualMastery.Configuration;
using Brivovel.DualMastery.Progression;
using HarmonyLib;
using QuaroZa.Example;
using ServerSync;
using UnityEngine;
using Xunit;

namespace QuaroZa.Tests
{
    /// <summary>One test for each job in JOBS.md, through the plug-in as Plugin.Awake joins it.</summary>
    public class JobTests
    {
        /// <summary>
        /// xUnit creates one instance per test, so Game.Start runs before every test.
        /// </summary>
        public JobTests() => Game.Start();

        /// <summary>
        /// Keeps only output lines containing " hit by ", one per landed strike, so a paired attack
        /// is checked by counting these lines and reading them in order.
        /// </summary>
        internal static string[] Hits(string output) => output.Split('\n').Where(line => line.Contains(" hit by ")).ToArray();

        /// <summary>
        /// Lists the four hand slots in the fixed order right, left, hidden right, hidden left,
        /// with "-" for an empty slot; a sheathed pair reads "-,-,BronzeSword,IronSword".
        /// </summary>
        internal static string Hands(Player player) =>
            string.Join(",", new[] { player.m_rightItem, player.m_leftItem, player.m_hiddenRightItem, player.m_hiddenLeftItem }.Select(i => i?.m_shared.m_name ?? "-"));

        /// <summary>
        /// Reads the clips on animator layer 0 and returns the first one's name; if no clip is
        /// playing the list is empty and clips[0] throws.
        /// </summary>
        internal static string CurrentClip(Player player)
        {
            var clips = new List<AnimatorClipInfo>();
            player.m_animator.GetCurrentAnimatorClipInfo(0, clips);
            return clips[0].clip.name;
        }

        [Fact]
        public void LoadAndUnload()
        {
            // The start-up log must show the version banner, all five embedded clips and the skill
            // icon, all loaded before any test ran.
            Assert.Contains("QuaroZa 0.3.8 loaded.", Game.StartLog);
            Assert.Contains("Loaded all 5 embedded Dual Mastery animation clips.", Game.StartLog);
            Assert.Contains("Loaded embedded Dual Mastery skill icon.", Game.StartLog);
            Assert.True(File.Exists(Path.Combine(Paths.ConfigPath, Plugin.PluginGuid + ".cfg")));
            Assert.Equal("Dual Mastery", BrivovelTranslator.getLanguage("English")["skill_874298"]);
            Assert.Equal(64, MasterySkill.Definition.m_icon.texture.width);

            // StartAttack serves as a sample patched method: its patch owners show whether the
            // plug-in's Harmony patches are in place.
            var startAttack = AccessTools.Method(typeof(Humanoid), nameof(Humanoid.StartAttack));
            Assert.Contains(Plugin.PluginGuid, Harmony.GetPatchInfo(startAttack).Owners);
            // Destroying the plug-in object must remove its patches; Harmony.GetPatchInfo returns
            // null once a method has no patches left, hence the fallback to an empty list.
            Object.Destroy(Game.Plugin.gameObject);
            try
            {
                Assert.DoesNotContain(Plugin.PluginGuid, Harmony.GetPatchInfo(startAttack)?.Owners ?? (IEnumerable<string>)new string[0]);
            }
            finally
            {
                // Re-patches the whole assembly in finally, so tests that run later in the same
                // process still get patched methods even if the assertion failed.
                new Harmony(Plugin.PluginGuid).PatchAll(typeof(Plugin).Assembly);
            }
        }

        [Fact]
        public void Settings()
        {
            string cfg = File.ReadAllText(Path.Combine(Paths.ConfigPath, Plugin.PluginGuid + ".cfg"));
            foreach (string section in new[] { "1 - General", "2 - Equipment", "3 - Combat", "4 - Skill", "5 - Animation" })
                Assert.Contains($"[{section}]", cfg);
            // Sync is private, so it is read through reflection: LockConfiguration must be the
            // locking entry, Enabled must follow the server, and the swap shortcut must stay a
            // per-client setting.
            var sync = (ConfigSync)AccessTools.Field(typeof(ModSettings), "Sync").GetValue(null);
            Assert.Same(ModSettings.LockConfiguration, sync.LockingConfigEntry);
            Assert.Contains(sync.ConfigEntries, e => e.BaseConfig == ModSettings.Enabled && e.SynchronizedConfig);
            Assert.Contains(sync.ConfigEntries, e => e.BaseConfig == ModSettings.OffhandSwapShortcut && !e.SynchronizedConfig);

            // The example host reads the .cfg under its own folder, as the game does on start.
            string saved = Path.Combine(System.AppContext.BaseDirectory, "BepInEx", "config", Plugin.PluginGuid + ".cfg");
            Directory.CreateDirectory(Path.GetDirectoryName(saved));
            // The saved file sets Primary Attack XP to 0.5 and Primary Animation Speed to 9. The
            // commands are equip, equip, attack and status, so block 3 is the reply to the attack
            // and block 4 the reply to status.
            File.WriteAllText(saved, "[4 - Skill]\nPrimary Attack XP = 0.5\n[5 - Animation]\nPrimary Animation Speed = 9\n");
            try
            {
                string[] blocks = Game.RunExample("", "equip IronSword", "equip BronzeSword", "attack", "status").Split("\n> ");
                // Although 9 was written, the attack is expected to run at speed 5.00, so the
                // loaded speed is held at 5; status then shows one attack worth 0.5 mastery.
                Assert.Contains("at speed 5.00", blocks[3]);
                Assert.Contains("Dual Mastery 0.5;", blocks[4]);
            }
            finally
            {
                // Deleting the file in finally keeps the written values out of later runs of the
                // example.
                File.Delete(saved);
            }

            Player player = Game.Pair(out _);
            // While Enabled is off the pair collapses: the off-hand slot empties and the bronze
            // sword stays in the right hand.
            using (Game.Set(ModSettings.Enabled, false))
            {
                Assert.Null(player.m_leftItem);
                Assert.Same(Game.Item(player, "BronzeSword"), player.m_rightItem);
            }
        }

        [Fact]
        public void Translations()
        {
            var english = new Localization();
            english.SetupLanguage("English");
            Assert.Equal("Dual Mastery", english.Localize("$skill_874298"));
            var german = new Localization();
            // The German table has no entry for the skill key, so the mixed string shows the
            // German sword name beside the English skill name.
            german.LoadCSV("key,English,German\nskill_swords,Swords,Schwerter", "German");
            Assert.Equal("Schwerter / Dual Mastery", german.Localize("$skill_swords / $skill_874298"));
            // Overwriting the word with "?" and then setting up the main menu checks that menu
            // set-up registers the skill name and tooltip again.
            Localization.instance.AddWord("skill_874298", "?");
            new GameObject("menu").AddComponent<FejdStartup>().SetupGui();
            Assert.Equal("Dual Mastery", Localization.instance.Localize("$skill_874298"));
            Assert.NotEqual("$brivovel_dualmastery_tooltip", Localization.instance.Localize("$brivovel_dualmastery_tooltip"));

            string root = Paths.GameRootPath;
            // With GameRootPath pointed at a new folder, the first loadJson call must leave a
            // QuaroZa-translation folder under the config path.
            Paths.GameRootPath = Path.Combine(Game.Root, "fresh");
            try
            {
                new JsonLoader().loadJson();
                string folder = Path.Combine(Paths.ConfigPath, "QuaroZa-translation");
                Assert.True(Directory.Exists(folder));
                File.WriteAllText(Path.Combine(folder, "Klingon.json"), "{ \"skill_874298\": \"cha' nuH\" }");
                // Broken.json stops partway through its object; the second load must get past it
                // without throwing and still pick up Klingon.json.
                File.WriteAllText(Path.Combine(folder, "Broken.json"), "{ \"skill_874298\": ");
                new JsonLoader().loadJson();
            }
            finally
            {
                // Restores the root in finally, so a failed assertion cannot leave later tests
                // pointing at the fresh folder.
                Paths.GameRootPath = root;
            }
            // A Localization set up under the new language name shows the Klingon text, so the
            // file registered a language of its own.
            var klingon = new Localization();
            klingon.SetupLanguage("Klingon");
            Assert.Equal("cha' nuH", klingon.Localize("$skill_874298"));
        }

        [Fact]
        public void PairSecondWeapon()
        {
            // The paired loadout holds the bronze sword in the right hand and the iron sword in
            // the left, and both items report m_equipped.
            Player player = Game.Pair(out _);
            Assert.Same(Game.Item(player, "BronzeSword"), player.m_rightItem);
            Assert.Same(Game.Item(player, "IronSword"), player.m_leftItem);
            Assert.True(player.m_leftItem.m_equipped && player.m_rightItem.m_equipped);
        }

        [Fact]
        public void ReplaceOnlyTheOffhand()
        {
            Player player = Game.Pair(out _);
            // With LeftAlt held, each equip goes to the left hand: the shield, the torch and the
            // axe each replace only the off-hand item while the bronze sword stays put.
            Input.SetKey(KeyCode.LeftAlt, true);
            try
            {
                foreach (string item in new[] { "Shield", "Torch", "Axe" })
                {
                    Assert.True(player.EquipItem(Game.Item(player, item)));
                    Assert.Same(Game.Item(player, "BronzeSword"), player.m_rightItem);
                    Assert.Same(Game.Item(player, item), player.m_leftItem);
                }
            }
            finally
            {
                // Input is static, so the key is released in finally to keep it from staying held
                // in later tests.
                Input.SetKey(KeyCode.LeftAlt, false);
            }
            // The displaced iron sword ends up unequipped.
            Assert.False(Game.Item(player, "IronSword").m_equipped);
        }

        [Fact]
        public void KeepThePairConsistent()
        {
            Player player = Game.Pair(out _);
            ItemDrop.ItemData iron = Game.Item(player, "IronSword"), bronze = Game.Item(player, "BronzeSword");
            // Unequipping the main hand moves the off-hand sword to the right hand instead of
            // leaving a lone left-hand weapon.
            player.UnequipItem(bronze);
            Assert.Same(iron, player.m_rightItem);
            Assert.Null(player.m_leftItem);

            player.EquipItem(bronze);
            // Sheathing moves both swords into the hidden slots but keeps both equipped;
            // unsheathing puts each back on its own side.
            player.HideHandItems(false, true);
            Assert.Equal("-,-,BronzeSword,IronSword", Hands(player));
            Assert.True(iron.m_equipped && bronze.m_equipped);
            player.ShowHandItems(false, true);
            Assert.Equal("BronzeSword,IronSword,-,-", Hands(player));

            // UnequipAllItems must clear the hidden slots too and drop the equipped flag on both
            // swords.
            player.UnequipAllItems();
            Assert.Equal("-,-,-,-", Hands(player));
            Assert.False(iron.m_equipped || bronze.m_equipped);

            player.EquipItem(iron);
            player.EquipItem(bronze);
            // Removing the off-hand item straight from the inventory is dealt with once frames
            // run, so World.RunFrames comes before the check.
            player.GetInventory().RemoveItem(iron);
            World.RunFrames(player);
            Assert.Null(player.m_leftItem);
            Assert.False(iron.m_equipped);

            player.GetInventory().AddItem(iron);
            player.EquipItem(iron);
            // Creating a tombstone empties every hand slot, including an off-hand that was just
            // paired again.
            player.CreateTombStone();
            Assert.Equal("-,-,-,-", Hands(player));
        }

        [Fact]
        public void PairedAttackCost()
        {
            Player player = Game.Pair(out _);
            // With 13 stamina a primary attack needs 8 + 10 * 0.6 = 14, so the attack is refused:
            // no stamina is taken, no attack starts and the facing stays at (0, 0, 1).
            player.m_stamina = 13f;
            Assert.False(player.StartAttack(null, false));
            Assert.Equal(13f, player.m_stamina);
            Assert.Null(player.m_currentAttack);
            Assert.Equal("(0.00, 0.00, 1.00)", player.transform.forward.ToString());

            player.m_stamina = 100f;
            Assert.True(player.StartAttack(null, false));
            // At 100 stamina the drain is 8 in full plus 10 at 0.6, the primary
            // ExtraResourceFactor at zero mastery, which leaves 86.
            Assert.Equal(100f - 8f - 10f * 0.6f, player.m_stamina, 3);
        }

        [Fact]
        public void PairedStrikes()
        {
            Player player = Game.Pair(out _);
            // A primary attack lands two strikes, off-hand iron first and main-hand bronze second,
            // both reported as horizontal.
            player.StartAttack(null, false);
            string[] hits = Hits(Game.Play(player));
            Assert.Equal(2, hits.Length);
            Assert.Contains("IronSword (Horizontal, facing (1.00, 0.00, 0.00)): damage 16.5, force 14, stagger 7;", hits[0]);
            Assert.Contains("BronzeSword (Horizontal, facing (1.00, 0.00, 0.00)): damage 30, force 15, stagger 7.5;", hits[1]);

            // The secondary attack reverses the order, main hand first, and both strikes are
            // vertical.
            player.StartAttack(null, true);
            hits = Hits(Game.Play(player));
            Assert.Equal(2, hits.Length);
            Assert.Contains("BronzeSword (Vertical, facing (1.00, 0.00, 0.00)): damage 45,", hits[0]);
            Assert.Contains("IronSword (Vertical, facing (1.00, 0.00, 0.00)): damage 26.745,", hits[1]);
        }

        [Fact]
        public void DualMasterySkill()
        {
            Player player = Game.Pair(out _);
            Skills skills = player.GetSkills();
            // The skill must appear exactly once in the list, be valid, and use the plug-in's own
            // definition, icon and tooltip token.
            Skills.Skill mastery = skills.GetSkillList().Single(s => s.m_info.m_skill == MasterySkill.Type);
            Assert.True(skills.IsSkillValid(MasterySkill.Type));
            Assert.Same(MasterySkill.Definition, skills.GetSkillDef(MasterySkill.Type));
            Assert.NotNull(mastery.m_info.m_icon);
            Assert.Equal("$brivovel_dualmastery_tooltip", mastery.m_info.m_description);

            // One primary attack awards 0.12, the value CombatPolicy.MasteryXp(false) returns with
            // default settings.
            player.StartAttack(null, false);
            Game.Play(player);
            Assert.Equal(0.12f, mastery.m_level, 4);

            // Each of the five names must resolve to the skill. Each raise adds 1 and takes 0.12
            // to 5.12, so any name that failed to resolve would leave the total short.
            foreach (string name in new[] { "DualMastery", "DualWield", "QuaroZa", "skill874298", "874298" })
                skills.CheatRaiseSkill(name, 1f, false);
            Assert.Equal(5.12f, mastery.m_level, 4);
            // Resetting by name puts the level back to zero.
            skills.CheatResetSkill("DualMastery");
            Assert.Equal(0f, mastery.m_level);
        }

        [Fact]
        public void PairedAnimations()
        {
            Player player = Game.Pair(out _);
            // Pairing replaces the runtime controller with an override controller. Only overrides
            // that have a value are listed, so the expected list is exactly the five game clips
            // that were replaced.
            var controller = Assert.IsType<AnimatorOverrideController>(player.m_animator.runtimeAnimatorController);
            var overrides = new List<KeyValuePair<AnimationClip, AnimationClip>>();
            controller.GetOverrides(overrides);
            Assert.Equal(
                new[] { "fight idle=bdm_pair_guard", "attack1=bdm_pair_combo_b", "attack2=bdm_pair_combo_c", "attack3=bdm_pair_combo_a", "sword_secondary=bdm_pair_power" },
                overrides.Where(o => o.Value != null).Select(o => o.Key.name + "=" + o.Value.name));
            // Every combo clip carries two Hit events, and its first two DualSwing markers carry 1
            // and then 0.
            foreach (AnimationClip primary in overrides.Select(o => o.Value).Where(c => c != null && c.name.Contains("combo")))
            {
                Assert.Equal(2, primary.events.Count(e => e.functionName == "Hit"));
                Assert.Equal(new[] { 1, 0 }, primary.events.Where(e => e.functionName == "DualSwing").Select(e => e.intParameter).Take(2));
            }

            player.StartAttack(null, false);
            var speeds = new List<float>();
            var offhandTrail = new List<bool>();
            // Steps 1/30 s frames until the attack ends, recording animator speed and whether
            // every off-hand trail emits. The trail list stores only changes, so on, off, on, off
            // means the trail lit up in two separate windows.
            while (player.m_currentAttack != null)
            {
                Engine.RunFrame(1f / 30f);
                speeds.Add(player.m_animator.speed);
                bool on = player.m_visEquipment.m_leftItemInstance.GetComponentsInChildren<MeleeWeaponTrail>(true).All(t => t.Emit);
                if (offhandTrail.Count == 0 || offhandTrail[offhandTrail.Count - 1] != on) offhandTrail.Add(on);
            }
            Assert.Contains(2f, speeds);
            Assert.Equal(new[] { true, false, true, false }, offhandTrail);

            // Sheathed, the pair idles on the guard clip, and the second back weapon sits at the
            // origin but is rotated away from identity.
            player.HideHandItems(false, true);
            Assert.Equal("bdm_pair_guard", CurrentClip(player));
            Transform second = player.m_visEquipment.m_backMelee.GetChild(1);
            Assert.Equal("(-0.00, 0.00, 0.00)", second.localPosition.ToString());
            Assert.NotEqual(1f, second.localRotation.w, 3);

            player.ShowHandItems(false, true);
            // Dropping the off-hand sword and running frames must bring back the game's own fight
            // idle clip.
            player.UnequipItem(Game.Item(player, "IronSword"));
            World.RunFrames(player);
            Assert.Equal("fight idle", CurrentClip(player));
        }

        [Fact]
        public void OtherMods_OdinHorse()
        {
            // With the mod named in --with loaded, block 4 is the mounted status, block 5 the
            // mounted attack, block 7 the status after dismounting and block 8 the reply to
            // equipping the lance.
            string[] blocks = Game.RunExample("--with OdinHorse", "equip IronSword", "equip BronzeSword", "mount", "status", "attack",
                "dismount", "status", "equip Lance").Split("\n> ");
            // While mounted, the game's own controller stays in place and the off-hand item
            // carries a small offset. The attack on clip attack1 still lands two vertical strikes,
            // main hand first.
            Assert.Contains("Animator controller 'player_controller'", blocks[4]);
            Assert.Contains("off-hand item at (-0.02, 0.01, 0.02)", blocks[4]);
            string[] hits = Hits(blocks[5]);
            Assert.Contains("clip 'attack1'", blocks[5]);
            Assert.Equal(2, hits.Length);
            Assert.Contains("BronzeSword (Vertical", hits[0]);
            Assert.Contains("IronSword (Vertical", hits[1]);
            // After dismounting, the plug-in's shared controller is back and the offset is zero;
            // the lance then sits alone in the right hand.
            Assert.Contains("Animator controller 'QuaroZa_SharedController'", blocks[7]);
            Assert.Contains("off-hand item at (0.00, 0.00, 0.00)", blocks[7]);
            Assert.Contains("Right: Lance, left: -", blocks[8]);
        }
    }
}
