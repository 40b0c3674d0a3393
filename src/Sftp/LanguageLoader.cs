/*
 * Loads one language's text into a shared static store. It prefers a file under ./lang, relative
 * to the working directory, and falls back to built-in English or Chinese resources.
 */
namespace Sftp
{
    internal class LanguageLoader
    {
        private static ConfigStore2 languageStore = new ConfigStore2();

        public static ConfigStore2 Languages {
            get 
            {
                return languageStore;
            }
        }

        /// <summary>
        /// Returns false only for an unknown language with no file; that case still loads the
        /// English resource, with an empty second argument.
        /// </summary>
        public static bool LoadLanguage(string language)
        {
            string path = string.Format("./lang/lang-{0}.txt", language);
            string value = "";
            if (System.IO.File.Exists(path))
            {
                value = System.IO.File.ReadAllText(path);
            } 
            else if (language== "en_US")
            {
                value = nsoftware.core.Properties.Resources.lang_en_US;
            }
            else if (language== "zh_CN")
            {
                value = nsoftware.core.Properties.Resources.lang_zh_CN;
            }
            else
            {
                languageStore.LoadSettings(nsoftware.core.Properties.Resources.lang_en_US, value);
                return false;
            }
            languageStore.LoadSettings(nsoftware.core.Properties.Resources.lang_en_US, value);
            return true;
        }
    }
}
