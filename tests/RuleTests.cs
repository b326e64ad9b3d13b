/*
 * Tests the lower-level rules behind the paired-weapon jobs by calling the plug-in's static
 * services directly. These cover pairing checks, combat factors, the per-attack runtime that hands
 * out strike windows, equipment sanitising, clip event rewriting, clip classification, hit-event
 * sources and animation speed markers. Clip and Events build clips and print them, so event lists
 * can be compared as single strings. Settings change only through Game.Set in using blocks and
 * skill tables only inside try/finally, so each test leaves shared state as it found it. The last
 * tests run the example host with another mod named by --with and read the reply to each command.
 */
using System.Collections.Generic;
using System.Linq;
using Brivovel.DualMastery.Assets;
using Brivovel.DualMastery.Compatibility;
using Brivovel.DualMastery.Configuration;
using Brivovel.DualMastery.Core;
using Brivovel.DualMastery.Patches;
using Brivovel.DualMastery.Progression;
using HarmonyLib;
using QuaroZa.Example;
using UnityEngine;
using Xunit;
using static QuaroZa.Tests.JobTests;

namespace QuaroZa.Tests
{
    /// <summary>The rules the jobs rest on, related cases grouped.</summary>
    public class RuleTests
    {
        /// <summary>
        /// xUnit creates one instance per test, so Game.Start runs before every test.
        /// </summary>
        public RuleTests() => Game.Start();

        /// <summary>
        /// Builds a bare clip with Hit events at the given times, kept in the order passed and not
        /// sorted, so tests can feed hits out of order.
        /// </summary>
        private static AnimationClip Clip(string name, float length, params float[] hits) => new AnimationClip
        {
            name = name,
            length = length,
            events = hits.Select(time => new AnimationEvent { functionName = "Hit", time = time }).ToArray()
        };

        private static string Events(AnimationClip clip) => string.Join(" ", clip.events.Select(e =>
            e.functionName + "@" + e.time.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) +
            (e.functionName == "DualSwing" ? ":" + e.intParameter : "")));

        [Fact]
        public void PairingRules()
        {
            Player player = Game.Spawn(out _);
            ItemDrop.ItemData iron = Game.Item(player, "IronSword"), bronze = Game.Item(player, "BronzeSword"), axe = Game.Item(player, "Axe"),
                knife = Game.Item(player, "Knife"), club = Game.Item(player, "Club");
            // An item never pairs with itself. A spear cannot be the off-hand and a battleaxe
            // cannot be the main hand, but a lance or an axe can join a sword.
            Assert.False(PairedLoadout.CanPair(iron, iron));
            Assert.False(PairedLoadout.CanPair(iron, Game.Item(player, "Spear")));
            Assert.False(PairedLoadout.CanPair(Game.Item(player, "Battleaxe"), iron));
            Assert.True(PairedLoadout.CanPair(iron, Game.Item(player, "Lance")));
            Assert.True(PairedLoadout.CanPair(iron, axe));
            // Once the knife has a PieceTable in m_buildPieces, it must no longer pair.
            knife.m_shared.m_buildPieces = new GameObject("pieces").AddComponent<PieceTable>();
            Assert.False(PairedLoadout.CanPair(iron, knife));
            // With mixed skills off, only weapons of the same skill pair: the axe is refused and
            // the bronze sword is allowed.
            using (Game.Set(ModSettings.AllowMixedWeaponSkills, false))
            {
                Assert.False(PairedLoadout.CanPair(iron, axe));
                Assert.True(PairedLoadout.CanPair(iron, bronze));
            }
            // For the club, asking for the secondary attack returns its primary m_attack.
            Assert.Same(club.m_shared.m_attack, PairedLoadout.SelectAttack(club, true));

            // Equipping a spear over a pair puts it in the right hand and clears every other slot.
            player.EquipItem(iron);
            player.EquipItem(bronze);
            player.EquipItem(Game.Item(player, "Spear"));
            Assert.Equal("Spear,-,-,-", Hands(player));
        }

        [Fact]
        public void CombatPolicyBlendsAndClamps()
        {
            Player player = Game.Spawn(out _);
            Skills.Skill mastery = player.GetSkills().GetSkill(MasterySkill.Type);
            // Level 40 reads as mastery 0.4, that is level / 100; a null player reads 0.
            mastery.m_level = 40f;
            Assert.Equal(0.4f, CombatPolicy.Mastery(player), 4);
            Assert.Equal(0f, CombatPolicy.Mastery(null));
            // At mastery 0.4 the damage factor is 0.65 * 0.75 for a primary and 0.65 * 1.08 * 0.75
            // for a secondary, and the force factor is 0.8.
            Assert.Equal(0.65f * 0.75f, CombatPolicy.DamageFactor(player, false), 4);
            Assert.Equal(0.65f * 1.08f * 0.75f, CombatPolicy.DamageFactor(player, true), 4);
            Assert.Equal(0.8f, CombatPolicy.ForceFactor(player), 4);
            // The extra resource factor shrinks as mastery grows: primary 0.6 * (1 - 0.2 * 0.4) =
            // 0.552, secondary 0.75 * 0.92 = 0.69.
            Assert.Equal(0.6f * (1f - 0.2f * 0.4f), CombatPolicy.ExtraResourceFactor(player, false), 4);
            Assert.Equal(0.75f * (1f - 0.2f * 0.4f), CombatPolicy.ExtraResourceFactor(player, true), 4);


            // Primary XP is 0.12. Secondary XP at multiplier 2 is 0.36, so its base is 0.18. With
            // progression turned off the XP is 0 either way.
            Assert.Equal(0.12f, CombatPolicy.MasteryXp(false), 4);
            using (Game.Set(ModSettings.MasteryXpMultiplier, 2f))
                Assert.Equal(0.36f, CombatPolicy.MasteryXp(true), 4);
            using (Game.Set(ModSettings.MasteryProgressionEnabled, false))
                Assert.Equal(0f, CombatPolicy.MasteryXp(true));
        }

        [Fact]
        public void EitrAndHealthAreCheckedLikeStamina()
        {
            Player player = Game.Pair(out _);
            // Giving the off-hand iron sword an eitr cost and a health cost of 10 makes each
            // charge 10 * 0.6 = 6 at zero mastery.
            Game.Item(player, "IronSword").m_shared.m_attack.m_attackEitr = 10f;
            Game.Item(player, "IronSword").m_shared.m_attack.m_attackHealth = 10f;
            // Eitr 5 is below 6, and health 5 is below 6, so each blocks the attack just as short
            // stamina does. With eitr 6 and health 50 the attack runs and leaves 0 eitr and 44
            // health.
            player.m_eitr = 5f;
            Assert.False(player.StartAttack(null, false));
            player.m_eitr = 6f;
            player.m_health = 5f;
            Assert.False(player.StartAttack(null, false));
            player.m_health = 50f;
            Assert.True(player.StartAttack(null, false));
            Assert.Equal(0f, player.m_eitr, 3);
            Assert.Equal(44f, player.m_health, 3);
        }

        [Fact]
        public void PairedAttackRuntimeConsumesEachWindowOnce()
        {
            Player player = Game.Pair(out Character dummy);
            // Begin turns a vertical primary into a horizontal one. The attack then yields two
            // primary triggers, off-hand first and main-hand second, then Ignore, and it allows no
            // same-window off-hand strike.
            var attack = new Attack { m_attackType = Attack.AttackType.Vertical };
            PairedAttackRuntime.Begin(player, attack, false);
            Assert.Equal(Attack.AttackType.Horizontal, attack.m_attackType);
            Assert.Equal(PrimaryTriggerRole.OffhandFirst, PairedAttackRuntime.ConsumePrimaryTrigger(player, attack));
            Assert.False(PairedAttackRuntime.TryConsumeSameWindowOffhand(player, attack));
            Assert.Equal(PrimaryTriggerRole.MainSecond, PairedAttackRuntime.ConsumePrimaryTrigger(player, attack));
            Assert.Equal(PrimaryTriggerRole.Ignore, PairedAttackRuntime.ConsumePrimaryTrigger(player, attack));
            // Mastery is awarded once per attack; a second try returns false.
            Assert.True(PairedAttackRuntime.TryAwardMastery(player, attack));
            Assert.False(PairedAttackRuntime.TryAwardMastery(player, attack));

            // A default Attack takes the single-window path: the external primary window and the
            // same-window off-hand strike are each consumed exactly once.
            var single = new Attack();
            PairedAttackRuntime.Begin(player, single, false);
            Assert.True(PairedAttackRuntime.ConsumeExternalSingleWindowPrimary(player, single));
            Assert.False(PairedAttackRuntime.ConsumeExternalSingleWindowPrimary(player, single));
            Assert.True(PairedAttackRuntime.TryConsumeSameWindowOffhand(player, single));
            Assert.False(PairedAttackRuntime.TryConsumeSameWindowOffhand(player, single));

            // A secondary attack consumes its off-hand strike once and gets Ignore for primary
            // triggers.
            var secondary = new Attack();
            Assert.True(PairedAttackRuntime.TryConsumeSecondaryOffhand(player, secondary));
            Assert.False(PairedAttackRuntime.TryConsumeSecondaryOffhand(player, secondary));
            Assert.Equal(PrimaryTriggerRole.Ignore, PairedAttackRuntime.ConsumePrimaryTrigger(player, secondary));

            Assert.True(PairedLoadout.TryGet(player, out PairedLoadout loadout));
            // When the player's network view is not the owner, Execute returns false and the dummy
            // keeps its 1000 health.
            player.m_nview.m_owner = false;
            Assert.False(OffhandAttackEngine.Execute(loadout, attack, false));
            Assert.Equal(1000f, dummy.m_health);
        }

        [Fact]
        public void EquipmentInvariant()
        {
            Player player = Game.Pair(out _);
            ItemDrop.ItemData iron = Game.Item(player, "IronSword"), bronze = Game.Item(player, "BronzeSword");
            // The same item sitting in both a hidden slot and a visible slot collapses to a single
            // visible right-hand copy.
            player.m_hiddenRightItem = bronze;
            player.m_leftItem = bronze;
            EquipmentPatches.SanitizeRuntimeState(player);
            Assert.Equal("BronzeSword,-,-,-", Hands(player));

            // A lone hidden off-hand item, with nothing on the right, moves to the hidden right
            // slot.
            player.m_rightItem = null;
            player.m_hiddenLeftItem = iron;
            EquipmentPatches.SanitizeRuntimeState(player);
            Assert.Equal("-,-,IronSword,-", Hands(player));

            player.m_hiddenRightItem = null;
            player.m_rightItem = iron;
            player.m_leftItem = Game.Item(player, "Axe");
            // Turning mixed skills off removes the axe from the off-hand with no sanitize call, so
            // the setting change runs the check itself.
            using (Game.Set(ModSettings.AllowMixedWeaponSkills, false))
                Assert.Equal("IronSword,-,-,-", Hands(player));

            // A torch alone in the left hand survives sanitising and stays on its side.
            player.m_leftItem = Game.Item(player, "Torch");
            player.m_rightItem = null;
            EquipmentPatches.SanitizeRuntimeState(player);
            Assert.Equal("-,Torch,-,-", Hands(player));
        }

        [Fact]
        public void SettingChangesWhilePlaying()
        {
            Player player = Game.Pair(out _);
            player.HideHandItems(false, true);
            // A sheathed pair rotates the second back weapon; switching SeparateBackWeapons off
            // must reset it to the identity rotation at once.
            Transform second = player.m_visEquipment.m_backMelee.GetChild(1);
            Assert.NotEqual(1f, second.localRotation.w, 3);
            using (Game.Set(ModSettings.SeparateBackWeapons, false))
                Assert.Equal(1f, player.m_visEquipment.m_backMelee.GetChild(1).localRotation.w, 3);

            player.ShowHandItems(false, true);
            // While the plug-in is disabled, an axe forced into the left hand survives frames.
            // When Enabled is restored while mixed skills are still off, the axe must go at once.
            using (Game.Set(ModSettings.AllowMixedWeaponSkills, false))
            {
                using (Game.Set(ModSettings.Enabled, false))
                {
                    player.m_leftItem = Game.Item(player, "Axe");
                    World.RunFrames(player);
                    Assert.Equal("BronzeSword,Axe,-,-", Hands(player));
                }
                Assert.Equal("BronzeSword,-,-,-", Hands(player));
            }
        }

        [Fact]
        public void ContentPackNormalizesHitsAndSwingWindows()
        {
            // NormalizeEmbeddedMotionEvents is private, so it is called through reflection with a
            // slot and a clip built in place.
            var normalize = AccessTools.Method(typeof(ContentPack), "NormalizeEmbeddedMotionEvents");
            AnimationClip none = Clip("bdm_pair_combo_c", 1f), one = Clip("bdm_pair_combo_a", 1f, 0.3f),
                many = Clip("bdm_pair_combo_b", 1f, 0.8f, 0.2f, 0.5f), guard = Clip("bdm_pair_guard", 1f, 0.5f);
            normalize.Invoke(null, new object[] { MotionSlot.PrimaryTwo, none });
            normalize.Invoke(null, new object[] { MotionSlot.PrimaryThree, one });
            normalize.Invoke(null, new object[] { MotionSlot.PrimaryOne, many });
            normalize.Invoke(null, new object[] { MotionSlot.Guard, guard });
            // Every primary clip ends up with exactly two Hits, each with a DualSwing marker 0.025
            // s before it. A clip with no hits gains Hits at 0.32 and 0.66, and a clip with one
            // keeps 0.3 and gains 0.67. The clip with three keeps the two earliest, 0.2 and 0.5,
            // and drops 0.8.
            Assert.Equal("DualSwing@0.295:1 Hit@0.32 DualSwing@0.635:0 Hit@0.66", Events(none));
            Assert.Equal("DualSwing@0.275:1 Hit@0.3 DualSwing@0.645:0 Hit@0.67", Events(one));
            // In the PrimaryOne clip, each kept Hit gets both a :1 and a :0 marker, with :0
            // nearest the hit. The other slots get :1 before the first Hit and :0 before the
            // second, and the guard clip is left untouched.
            Assert.Equal("DualSwing@0.11:1 DualSwing@0.175:0 Hit@0.2 DualSwing@0.365:1 DualSwing@0.475:0 Hit@0.5", Events(many));
            Assert.Equal("Hit@0.5", Events(guard));
        }

        [Fact]
        public void ClipClassificationOrder()
        {
            // Names that match more than one cue fix the check order: jumpattack1 contains attack1
            // and axe_secondary contains axe, yet both are Special, while axe_swing is PrimaryOne.
            // walk matches no slot, so TryClassifyGameClip returns false.
            var cases = new Dictionary<string, MotionSlot?>
            {
                ["Block Idle"] = MotionSlot.Guard, ["jumpattack1"] = MotionSlot.Special, ["axe_secondary"] = MotionSlot.Special,
                ["attack3"] = MotionSlot.PrimaryThree, ["knife slash2"] = MotionSlot.PrimaryThree, ["mace combo 2"] = MotionSlot.PrimaryTwo,
                ["axe_swing"] = MotionSlot.PrimaryOne, ["walk"] = null
            };
            foreach (var pair in cases)
            {
                Assert.Equal(pair.Value.HasValue, AnimationControllerService.TryClassifyGameClip(pair.Key, out MotionSlot slot));
                if (pair.Value.HasValue) Assert.Equal(pair.Value.Value, slot);
            }
        }

        [Fact]
        public void EnsureHitEventsFollowsTheSourceAndTrims()
        {
            AnimationClip primary = Clip("p", 0.9f);
            // With a source, hit times scale by clip length: the 0.4 s hit in the 1.2 s attack1
            // lands at 0.4 / 1.2 * 0.9 = 0.3 in the 0.9 s clip, and a second Hit is added at
            // 0.613.
            AnimationControllerService.EnsureHitEvents(MotionSlot.PrimaryOne, primary, Clip("attack1", 1.2f, 0.4f));
            Assert.Equal("Hit@0.3 Hit@0.613", Events(primary));

            AnimationClip unsourced = Clip("u", 1f);
            // Without a source, a PrimaryTwo clip gets default Hits at 0.34 and 0.683.
            AnimationControllerService.EnsureHitEvents(MotionSlot.PrimaryTwo, unsourced, null);
            Assert.Equal("Hit@0.34 Hit@0.683", Events(unsourced));

            // A Special clip keeps only its earliest Hit, 0.2, even though its events arrive
            // unsorted.
            AnimationClip special = Clip("s", 1f, 0.7f, 0.2f, 0.5f);
            AnimationControllerService.EnsureHitEvents(MotionSlot.Special, special, null);
            Assert.Equal("Hit@0.2", Events(special));
        }

        [Fact]
        public void HitEventSourceFallbacks()
        {
            AnimationClip attack1 = Clip("attack1", 1f), attack2 = Clip("attack2", 1f, 0.4f), secondary = Clip("sword_secondary", 1f, 0.5f),
                idle = Clip("fight idle", 1f, 0.1f), preferred = Clip("p", 1f);
            // The baseline maps game clips to their overrides, with null for none. The fight idle
            // clip holds a Hit, yet it is never chosen as a source.
            var baseline = new Dictionary<AnimationClip, AnimationClip> { [idle] = null, [attack1] = null, [attack2] = null };
            // A preferred clip with its own Hit wins. One without a Hit falls back to a game clip
            // that has one: attack2 for PrimaryThree, and attack2 for Special until
            // sword_secondary is present.
            Assert.Same(attack2, AnimationControllerService.ResolveHitEventSource(MotionSlot.PrimaryOne, attack2, baseline));
            Assert.Same(attack2, AnimationControllerService.ResolveHitEventSource(MotionSlot.PrimaryThree, preferred, baseline));
            Assert.Same(attack2, AnimationControllerService.ResolveHitEventSource(MotionSlot.Special, preferred, baseline));
            baseline[secondary] = null;
            Assert.Same(secondary, AnimationControllerService.ResolveHitEventSource(MotionSlot.Special, preferred, baseline));
            var overridden = Clip("override", 1f, 0.2f);
            // An override registered for attack1 is returned for PrimaryOne ahead of both the
            // preferred clip and the game's attack1.
            baseline[attack1] = overridden;
            Assert.Same(overridden, AnimationControllerService.ResolveHitEventSource(MotionSlot.PrimaryOne, preferred, baseline));
            // When no clip in the baseline has a Hit, the preferred clip comes back unchanged.
            Assert.Same(preferred, AnimationControllerService.ResolveHitEventSource(MotionSlot.Special, preferred,
                new Dictionary<AnimationClip, AnimationClip> { [idle] = null, [attack1] = null }));
        }

        [Fact]
        public void PlaybackSpeedFactorsAndMarkers()
        {
            // floatParameter wins over the string and int fields, and a numeric string comes next.
            // An int reads 150 as 1.5 but 5 as 5. A non-numeric string with nothing else gives no
            // factor, shown here as -1.
            float Read(AnimationEvent e) => AnimationPlaybackSpeed.TryReadSpeedFactor(e, out float f) ? f : -1f;
            Assert.Equal(0.8f, Read(new AnimationEvent { floatParameter = 0.8f, stringParameter = "2", intParameter = 3 }));
            Assert.Equal(1.5f, Read(new AnimationEvent { stringParameter = "1.5", intParameter = 3 }));
            Assert.Equal(1.5f, Read(new AnimationEvent { intParameter = 150 }));
            Assert.Equal(5f, Read(new AnimationEvent { intParameter = 5 }));
            Assert.Equal(-1f, Read(new AnimationEvent { stringParameter = "fast" }));

            // Marker names match regardless of case. Before the first marker there is no authored
            // speed, and later times take the latest earlier marker: 0.5 at 0.3 and 1.5 at 0.6.
            var clip = new AnimationClip
            {
                name = "marked", length = 1f,
                events = new[]
                {
                    new AnimationEvent { functionName = "SPEED", time = 0.2f, floatParameter = 0.5f },
                    new AnimationEvent { functionName = "speed", time = 0.5f, intParameter = 150 }
                }
            };
            Assert.False(AnimationPlaybackSpeed.TryGetAuthoredSpeedAt(clip, 0.1f, out _));
            Assert.True(AnimationPlaybackSpeed.TryGetAuthoredSpeedAt(clip, 0.3f, out float early));
            Assert.True(AnimationPlaybackSpeed.TryGetAuthoredSpeedAt(clip, 0.6f, out float late));
            Assert.Equal((0.5f, 1.5f), (early, late));

            Player player = Game.Pair(out _);
            using (Game.Set(ModSettings.SecondaryAnimationSpeed, 1.5f))
            {
                // The secondary attack runs at the configured 1.5. A SPEED event of 0.5 multiplies
                // it to 0.75, and once the attack has played out the speed returns to 1.
                player.StartAttack(null, true);
                Engine.RunFrame(1f / 30f);
                Assert.Equal(1.5f, player.m_animator.speed, 3);
                player.m_animator.GetComponent<AnimationSpeedEventReceiver>().SPEED(new AnimationEvent { floatParameter = 0.5f });
                Engine.RunFrame(1f / 30f);
                Assert.Equal(0.75f, player.m_animator.speed, 3);
                Game.Play(player);
            }
            Assert.Equal(1f, player.m_animator.speed);
        }

        [Fact]
        public void MasteryNamesAndIdCollision()
        {
            // External names match across prefix, separator and case variants, but null and a
            // longer name do not.
            foreach (string name in new[] { "$dual_mastery", "Dual Mastery", "dual-wield" })
                Assert.True(MasterySkill.MatchesExternalName(name));
            foreach (string name in new[] { null, "DualMasteryX" })
                Assert.False(MasterySkill.MatchesExternalName(name));

            Player player = Game.Spawn(out _);
            Skills skills = player.GetSkills();
            skills.GetSkill(MasterySkill.Type).m_level = 50f;
            // Replacing the skill's definition with a foreign one that has the same id stands for
            // another mod taking the id. Listing twice must log the collision only once, and the
            // cheat command is refused.
            var foreign = new Skills.SkillDef { m_skill = MasterySkill.Type };
            skills.m_skills.Remove(MasterySkill.Definition);
            skills.m_skills.Add(foreign);
            try
            {
                string log = Game.Capture(() =>
                {
                    skills.GetSkillList();
                    skills.GetSkillList();
                    skills.CheatRaiseSkill("DualMastery", 5f, true);
                });
                Assert.True(MasterySkillPatches.HasIdCollision);
                Assert.Single(log.Split('\n'), line => line.Contains("skill ID collision"));
                Assert.Contains("occupied by another mod; command ignored", log);
                Assert.Same(foreign, skills.GetSkillDef(MasterySkill.Type));
                // While the collision stands, mastery reads 0 and no XP is given, even though the
                // stored level is 50.
                Assert.Equal(0f, CombatPolicy.Mastery(player));
                Assert.Equal(0f, CombatPolicy.MasteryXp(false));
            }
            finally
            {
                // Removing the foreign definition and listing again clears the collision flag,
                // which the final assertion checks.
                skills.m_skills.Remove(foreign);
                skills.GetSkillList();
            }
            Assert.False(MasterySkillPatches.HasIdCollision);
        }

        [Fact]
        public void OtherModsAbsent()
        {
            Player player = Game.Pair(out _);
            // With no other mod loaded, attaching keeps Dual Mastery as animator owner with its
            // override controller, and holding a bow does not block speed control.
            player.AttachStart();
            World.RunFrames(player);
            Assert.Equal(AnimatorOwnershipMode.DualMastery, ExternalAnimationCompatibility.Resolve(player, true).Mode);
            Assert.IsType<AnimatorOverrideController>(player.m_animator.runtimeAnimatorController);
            Assert.False(ExternalAnimationCompatibility.PreserveExternalPrimaryAttackSemantics(player));
            player.EquipItem(Game.Item(player, "Bow"));
            Assert.False(ExternalAnimationCompatibility.BlocksAnimatorSpeedControl(player));
            // Without the skills mod, the mastery id is not managed from outside and no external
            // level is read.
            Assert.False(SkillsReworkedCompatibility.IsManaged(MasterySkill.Type));
            Assert.False(SkillsReworkedCompatibility.TryGetEffectiveSkillLevel(player, MasterySkill.Type, out _));
        }

        [Fact]
        public void OtherMods_WindstrideSharesTheAnimatorWhileABowIsHeld()
        {
            // Block 4 is the status with the bow, block 6 the status after the sword is equipped
            // again, and block 8 the status after an attack. Ownership stays shared with the bow
            // mod until the attack and then returns to Dual Mastery.
            string[] blocks = Game.RunExample("--with Windstride", "equip IronSword", "equip BronzeSword", "equip Bow", "status",
                "equip IronSword", "status", "attack", "status").Split("\n> ");
            Assert.Contains("owner Windstride (SharedExternal)", blocks[4]);
            Assert.Contains("owner Windstride (SharedExternal)", blocks[6]);
            Assert.Contains("owner Dual Mastery (DualMastery)", blocks[8]);
        }

        [Fact]
        public void OtherMods_BetterArcheryTakesOverForABow()
        {
            // With this archery mod, holding the bow gives it exclusive ownership, and equipping
            // the sword again returns ownership by block 6, with no attack needed.
            string[] blocks = Game.RunExample("--with BetterArchery", "equip IronSword", "equip BronzeSword", "equip Bow", "status",
                "equip IronSword", "status").Split("\n> ");
            Assert.Contains("owner BetterArchery (ExternalExclusive)", blocks[4]);
            Assert.Contains("owner Dual Mastery (DualMastery)", blocks[6]);
        }

        [Fact]
        public void OtherMods_SkillsReworkedManagesTheSkill()
        {
            // When the skills mod manages the skill, raising it by the name DualMastery fails
            // while the numeric id 874298 works. The 50 levels lift the first off-hand strike from
            // 16.5 to 20.25.
            string[] blocks = Game.RunExample("--with SkillsReworked", "raiseskill DualMastery 50", "raiseskill 874298 50",
                "equip IronSword", "equip BronzeSword", "attack").Split("\n> ");
            Assert.Contains("Skill not found DualMastery", blocks[1]);
            Assert.Contains("Skill 874298 = 50", blocks[2]);
            Assert.Contains("IronSword (Horizontal, facing (1.00, 0.00, 0.00)): damage 20.25,", Hits(blocks[5])[0]);
        }
    }
}
