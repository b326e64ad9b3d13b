/*
 * Holds the loaded translation tables in a static map keyed by language name and looks one up,
 * returning null for a null, empty or unknown language.
 */
using System.Collections.Generic;
namespace Brivovel.DualMastery 
{
    public class BrivovelTranslator 
    {
        public static Dictionary<string, Dictionary<string, string>> translations = new Dictionary<string, Dictionary<string, string>>();
        public static Dictionary<string, string> getLanguage(string language) 
        {
            if (string.IsNullOrEmpty(language))
                return null;

            if (translations.TryGetValue(language, out Dictionary<string, string> translationDictionary))
                return translationDictionary;
            return null;
        }

    }
}
