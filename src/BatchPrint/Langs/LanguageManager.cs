/*
 * Provides one shared, lazily created lookup of localized strings by key, backed by a
 * ResourceManager. ChangeLanguage swaps in another resource set and then raises an indexer change
 * notification for bound views.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Resources;
using System.ComponentModel;

namespace BatchPrint.Langs
{
    public class LanguageManager : INotifyPropertyChanged
    {
        private ResourceManager _resourceManager;

        private static readonly Lazy<LanguageManager> _lazy = new(() => new LanguageManager());

        public static LanguageManager Instance => _lazy.Value;

        public event PropertyChangedEventHandler PropertyChanged;

        public LanguageManager()
        {
            _resourceManager = new ResourceManager("BatchPrint.Langs.lang", typeof(LanguageManager).Assembly);
        }

        public string this[string name]
        {
            get
            {

                if (name == null)
                {
                    throw new ArgumentNullException("name");
                }

                // The lookup uses the current UI culture, and a missing key returns null.
                return _resourceManager.GetString(name);
            }
        }

        public void ChangeLanguage(CultureInfo cultureInfo)
        {
            // For example, a culture whose two-letter code is "de" switches to the base name
            // "BatchPrint.Langs.lang_de"; the current UI culture itself is left unchanged.
            _resourceManager = new ResourceManager("BatchPrint.Langs.lang_" + cultureInfo.TwoLetterISOLanguageName, typeof(LanguageManager).Assembly);
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("item[]"));

        }

    }
}
