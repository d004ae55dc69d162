using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;

namespace CleanMaster.Services
{
    /// <summary>
    /// Applies the saved language: sets the UI culture and merges Languages/&lt;language&gt;.xaml
    /// into the application's resources.
    /// </summary>
    public class LanguageService
    {
        private static readonly string[] SupportedLanguages = { "zh-CN", "en-US", "ja-JP" };

        public static LanguageService Instance { get; } = new LanguageService();

        public void Initialize()
        {
            var language = SettingsService.Instance.Current.Language;
            // An empty setting follows the system, falling back to Chinese for other languages.
            if (string.IsNullOrEmpty(language))
            {
                language = CultureInfo.CurrentUICulture.Name;
            }
            if (!SupportedLanguages.Contains(language))
            {
                language = "zh-CN";
            }

            var culture = new CultureInfo(language);
            Thread.CurrentThread.CurrentUICulture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = culture;

            Application.Current.Resources.MergedDictionaries.Add(new ResourceDictionary
            {
                Source = new Uri($"pack://application:,,,/Languages/{language}.xaml", UriKind.Absolute)
            });
        }
    }
}
