// Example host for QuaroZa. Run: dotnet run --project example [-- --with MOD ...] [--language NAME]
// It starts the plug-in as BepInEx would, spawns the local player and a training dummy, then reads
// one command a line from standard input (see README.md) and prints what happened.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using Brivovel.DualMastery.Compatibility;
using UnityEngine;

namespace QuaroZa.Example
{
    public static class Program
    {
        /// <summary>
        /// Reads the options, loads the plug-in, builds the start menu and spawns the player. It
        /// then runs one command per input line, each followed by frames. It returns 1 only for a
        /// bad option, and 0 after quit or at the end of input.
        /// </summary>
        public static int Main(string[] args)
        {
            var mods = new List<string>();
            string language = "English";
            // Words are taken two at a time, so a lone trailing word is ignored. For "--with
            // OdinHorse --language German", i is 0 and then 2; for "--language" alone, the loop
            // never runs.
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                // A --with whose name is not a World.OtherMods key falls to the error branch, as
                // does any other unknown option.
                if (args[i] == "--with" && World.OtherMods.ContainsKey(args[i + 1])) mods.Add(args[i + 1]);
                else if (args[i] == "--language") language = args[i + 1];
                else { Say($"Unknown option {args[i]} {args[i + 1]}. Mods: {string.Join(", ", World.OtherMods.Keys)}."); return 1; }
            }

            // Start returns QuaroZa's own plug-in. The set command searches its Config, and its
            // gameObject is destroyed on exit.
            BaseUnityPlugin plugin = World.Start(AppContext.BaseDirectory, mods);
            World.SetupLanguage(language);
            Player player = World.Spawn(out Character dummy);
            Say("Ready. Commands: equip ITEM [alt], unequip ITEM, unequipall, hide, show, attack, secondary, die, mount, dismount, " +
                "raiseskill NAME N, resetskill NAME, skills, set KEY VALUE, language NAME, status, quit.");
            Say("Items: " + string.Join(", ", player.GetInventory().GetAllItems().Select(i => i.m_shared.m_name)) + ".");

            string line;
            // ReadLine gives null at the end of input, which ends the loop just as quit does.
            while ((line = System.Console.ReadLine()) != null)
            {
                // Only spaces separate words, and runs of spaces make no empty words. A blank line
                // is skipped with no echo and no frames.
                string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) continue;
                Say("> " + line.Trim());
                if (words[0] == "quit") break;
                // A failing command, such as raiseskill with a value that is not a number, is
                // reported and the loop goes on.
                try { Run(plugin, player, dummy, words); }
                catch (Exception ex) { Say("Failed: " + ex.Message); }
                // Frames run after every command, including failed and unknown ones, so an attack
                // started above plays out before the next line is read.
                World.RunFrames(player, Say);
            }
            UnityEngine.Object.Destroy(plugin.gameObject);
            Say("QuaroZa unloaded.");
            return 0;
        }

        /// <summary>
        /// The second word is looked up as an item for every command. Equip and unequip fall to the
        /// default branch when no item matches, so "equip Hammer" prints Unknown command or item.
        /// </summary>
        private static void Run(BaseUnityPlugin plugin, Player player, Character dummy, string[] words)
        {
            string argument = words.Length > 1 ? words[1] : string.Empty;
            ItemDrop.ItemData item = World.FindItem(player, argument);
            switch (words[0])
            {
                case "equip" when item != null:
                    // The alt word means LeftAlt is held only while EquipItem runs. The key is
                    // released right after, so later commands never see it.
                    Input.SetKey(KeyCode.LeftAlt, words.Length > 2 && words[2] == "alt");
                    Say(player.EquipItem(item) ? "Equipped." : "Not equipped.");
                    Input.SetKey(KeyCode.LeftAlt, false);
                    Hands(player);
                    break;
                case "unequip" when item != null:
                    player.UnequipItem(item);
                    Hands(player);
                    break;
                case "unequipall": player.UnequipAllItems(); Hands(player); break;
                case "hide": player.HideHandItems(false, true); Hands(player); break;
                case "show": player.ShowHandItems(false, true); Hands(player); break;
                case "attack":
                case "secondary":
                    Say(player.StartAttack(null, words[0] == "secondary") ? "Attack started." : "Attack refused.");
                    break;
                case "die": player.CreateTombStone(); Hands(player); break;
                case "mount": player.AttachStart(); Say("Mounted."); break;
                case "dismount": player.AttachStop(); Say("Dismounted."); break;
                // This needs a value word; "raiseskill Swords" alone hits the default branch. The
                // invariant culture makes "1.5" parse the same way on any system.
                case "raiseskill" when words.Length > 2:
                    player.GetSkills().CheatRaiseSkill(argument, float.Parse(words[2], CultureInfo.InvariantCulture), true);
                    break;
                case "resetskill" when words.Length > 1: player.GetSkills().CheatResetSkill(argument); break;
                case "skills":
                    foreach (Skills.Skill skill in player.GetSkills().GetSkillList())
                        Say($"{Localization.instance.Localize("$skill_" + skill.m_info.m_skill.ToString().ToLowerInvariant())}: {skill.m_level:0.##} " +
                            $"{Localization.instance.Localize(skill.m_info.m_description)}{(skill.m_info.m_icon != null ? " [icon]" : "")}");
                    break;
                case "set" when words.Length > 2:
                    // Everything between set and the last word is the key, so keys may hold
                    // spaces. "set Off hand scale 0.8" looks up "Off hand scale" with the value
                    // "0.8"; the value itself is always one word.
                    string key = string.Join(" ", words.Skip(1).Take(words.Length - 2));
                    if (!plugin.Config.TryGetEntry(key, out ConfigEntryBase entry)) { Say("No setting " + key + "."); break; }
                    entry.SetSerializedValue(words[words.Length - 1]);
                    Say($"{entry.Definition.Key} = {entry.GetSerializedValue()}");
                    Hands(player);
                    break;
                case "language" when words.Length > 1: World.SetupLanguage(argument); break;
                case "status":
                    Hands(player);
                    Say($"Stamina {player.m_stamina:0.##}, eitr {player.m_eitr:0.##}, health {player.m_health:0.##}; " +
                        $"Dual Mastery {player.GetSkills().GetSkill((Skills.SkillType)874298)?.m_level ?? 0f:0.##}; dummy health {dummy.m_health:0.##}");
                    AnimatorOwnershipDecision owner = ExternalAnimationCompatibility.Resolve(player, false);
                    // A null owner from Resolve is shown as Dual Mastery.
                    Say($"Animator controller '{player.m_animator.runtimeAnimatorController.name}', speed {player.m_animator.speed:0.00}, " +
                        $"owner {owner.Owner ?? "Dual Mastery"} ({owner.Mode})" +
                        (player.m_visEquipment.m_leftItemInstance != null ? $"; off-hand item at {player.m_visEquipment.m_leftItemInstance.transform.localPosition}" : ""));
                    Transform back = player.m_visEquipment.m_backMelee;
                    // Back weapons are listed only when the back slot holds any, each with its
                    // position to three decimals and its rotation.
                    if (back.childCount > 0)
                        Say("Back: " + string.Join(", ", Enumerable.Range(0, back.childCount).Select(back.GetChild)
                            .Select(weapon => $"{weapon.name} at ({weapon.localPosition.x:0.000}, {weapon.localPosition.y:0.000}, " +
                                $"{weapon.localPosition.z:0.000}) turned {weapon.localRotation}")));
                    break;
                default: Say("Unknown command or item: " + string.Join(" ", words)); break;
            }
        }

        private static void Hands(Player player) =>
            Say($"Right: {Name(player.m_rightItem)}, left: {Name(player.m_leftItem)}, hidden right: {Name(player.m_hiddenRightItem)}, hidden left: {Name(player.m_hiddenLeftItem)}");

        private static string Name(ItemDrop.ItemData item) => item == null ? "-" : item.m_shared.m_name;

        private static void Say(string text) => System.Console.WriteLine(text);
    }
}
