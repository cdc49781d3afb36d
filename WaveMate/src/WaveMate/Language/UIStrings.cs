/*
 * Looks up a UI text by key in the culture named by the Localization setting, and gives back the
 * key or a supplied default when no text is found.
 */
using System.Globalization;
using System.Resources;
using WaveMate.Properties;

namespace WaveMate.Language
{
    /// <summary>
    /// UI texts from the UIStrings resources, in the culture named by Settings.Localization.
    /// </summary>
    public class UIStrings
    {
        private static readonly ResourceManager Resources = new ResourceManager(typeof(UIStrings));

        public static string GetString(string key)
        {
            // With the key as its own default, a missing text shows the key itself in the UI.
            return GetString(key, key);
        }

        public static string GetString(string key, string defaultValue)
        {
            string value = null;
            try
            {
                // A culture name that is not recognised makes GetCultureInfo throw, and the empty
                // catch sends that, like any other lookup failure, to the default; a key missing
                // from the resources gives null, which the default also covers.
                value = Resources.GetString(key, CultureInfo.GetCultureInfo(Settings.Default.Localization));
            }
            catch
            {
            }
            return value ?? defaultValue;
        }
    }
}
