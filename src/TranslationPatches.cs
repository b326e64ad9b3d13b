/*
 * Adds the loaded translation strings to the game's Localization through three Harmony hooks:
 * after the start menu GUI is set up, and before language setup and CSV loading. Each hook picks
 * the table for the language, falls back to the English table, and adds every entry as a word.
 */
namespace Brivovel.DualMastery;

using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

[HarmonyPatch]
internal static class TranslationPatches
{
    [HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.SetupGui))]
    class FejdStartup_SetupGUI
    {
        static void Postfix()
        {
            string currentLanguage = Localization.instance.GetSelectedLanguage();
            Dictionary<string, string> translations = TranslationPatches.GetTranslations(currentLanguage);
            TranslationPatches.AddTranslations(translations);
        }
    }

    /// <summary>
    /// Priority 800 places these prefixes ahead of default-priority prefixes on the same methods.
    /// </summary>
    [HarmonyPatch(typeof(Localization), nameof(Localization.SetupLanguage))]
    [HarmonyPriority(800)]
    class Translation_SetupLanguage
    {
        static void Prefix(Localization __instance, string language)
        {
            Dictionary<string, string> translations = TranslationPatches.GetTranslations(language);
            TranslationPatches.AddTranslations(translations, __instance);
        }
    }

    [HarmonyPatch(typeof(Localization), nameof(Localization.LoadCSV))]
    [HarmonyPriority(800)]
    class Translation_LoadCSV
    {
        static void Prefix(Localization __instance, string language)
        {
            Dictionary<string, string> translations = TranslationPatches.GetTranslations(language);
            TranslationPatches.AddTranslations(translations, __instance);
        }
    }

    private static Dictionary<string, string> GetTranslations(string language)
    {
        Dictionary<string, string> englishTranslations = BrivovelTranslator.getLanguage("English");
        // A non-English language with no table falls back to English; for example, "German"
        // without German.json uses English.json, and a missing English table yields null.
        if (!string.Equals(language, "English", System.StringComparison.OrdinalIgnoreCase))
        {
            Dictionary<string, string> translations = BrivovelTranslator.getLanguage(language);
            if (translations != null)
                englishTranslations = translations;
            else
                Debug.Log($"QuaroZa: Did not find translation file for '{language}', loading English");
        }
        
        return englishTranslations;
    }

    /// <summary>
    /// With no instance given, the words go to the global Localization.instance, as in the menu
    /// hook; a null table only logs a warning.
    /// </summary>
    private static void AddTranslations(Dictionary<string, string> translations, Localization localizationInstance = null)
    {
        if (translations == null)
        {
            Debug.LogWarning("QuaroZa: No translation file found!");
            return;
        }

        if (localizationInstance != null)
        {
            foreach (KeyValuePair<string, string> entry in translations)
            {
                localizationInstance.AddWord(entry.Key, entry.Value);
            }
        }
        else
        {
            foreach (KeyValuePair<string, string> entry in translations)
            {
                Localization.instance.AddWord(entry.Key, entry.Value);
            }
        }
    }
}
