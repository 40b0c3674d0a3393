/*
 * Picks translation text for a language code: a ./lang/lang-<code>.txt file if present, else a
 * built-in table for en_US or zh_CN. It then passes that text, with the English table, to the
 * shared Messages table.
 */
using System.IO;
using AppResources;

namespace Certificates {
    class LanguageLoader {
        public static bool LoadLanguage(string language) {
            string path = string.Format("./lang/lang-{0}.txt", language);
            string text = "";

            if (File.Exists(path)) {
                text = File.ReadAllText(path);
            }
            else if (language == "en_US") {
                text = Strings.EnglishUS;
            }
            else if (language == "zh_CN") {
                text = Strings.ChineseSimplified;
            }
            else {
                // For an unknown code with no file, Messages is still loaded with empty text
                // beside English, and false reports the miss.
                Messages.Load(Strings.EnglishUS, text);
                return false;
            }

            Messages.Load(Strings.EnglishUS, text);
            return true;
        }

        public static StringTable Messages { get { return messages; } }
        private static StringTable messages = new StringTable();
    }
}
