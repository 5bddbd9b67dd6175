// Stand-in for DevExpress's ApplicationThemeHelper (outside library, not available): no theme
// engine is rebuilt; the helper keeps the theme name and saves it to a file under the user's
// local application data, from which it is restored.
using System;
using System.IO;

namespace DevExpress.Xpf.Core
{
    public static class ApplicationThemeHelper
    {
        private static readonly string SettingsFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DevExpress", "ApplicationThemeName.txt");

        public static string ApplicationThemeName { get; set; }

        public static void SaveApplicationThemeName()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile));
            File.WriteAllText(SettingsFile, ApplicationThemeName ?? string.Empty);
        }

        // A name already set is the theme in use; otherwise the saved one is restored.
        public static void UpdateApplicationThemeName()
        {
            if (ApplicationThemeName == null && File.Exists(SettingsFile))
            {
                ApplicationThemeName = File.ReadAllText(SettingsFile).Trim();
            }
        }
    }
}

namespace DevExpress.Xpf.Core.FilteringUI
{
    // Stand-in for the filtering-UI context a view model hands to its filter view; the project
    // only holds one in a property.
    public class FilteringUIContext
    {
    }
}
