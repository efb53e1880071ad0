using System.Globalization;
using System.Threading;

namespace Win_Elite_App
{
    /// <summary>
    /// Switches the language of the program's strings (Resources.resx and its culture files).
    /// Pages built after the switch show the new language.
    /// </summary>
    public static class CulturesHelper
    {
        public static void ChangeCulture(CultureInfo culture)
        {
            Win_Elite_App.Resources.Resources.Culture = culture;
            Thread.CurrentThread.CurrentUICulture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = culture;
        }
    }
}
