/*
 * Looks up screen texts by key in the embedded resources, for the current UI culture.
 */
using System.Resources;

namespace EventQRSender.CultureLocalization
{
    /// <summary>
    /// The screens' texts, from Localization.resx.
    /// </summary>
    public static class Localization
    {
        private static readonly ResourceManager Resources = new ResourceManager("EventQRSender.ViewModel.CultureLocalization.Localization", typeof(Localization).Assembly);

        public static string GetResource(string key)
        {
            // Null when the key is missing.
            return Resources.GetString(key);
        }
    }
}
