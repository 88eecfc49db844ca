/*
 * Serves localized strings through one shared instance. The indexer looks a name up in the current
 * resource set, and switching language replaces that set and tells bindings to re-read everything.
 */
using System;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace BatchPrint.Langs
{
    public partial class LanguageManager : System.ComponentModel.INotifyPropertyChanged
    {
        public static LanguageManager Instance { get; } = new LanguageManager();

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        private LanguageManager()
        {
        }

        public string this[string name]
        {
            get
            {
                try
                {
                    // A key with no entry yields the name in quotes, e.g. 'Title'; a lookup that
                    // throws yields the bare name.
                    return _cultureInfo.Resources[name] ?? $"'{name}'";
                }
                catch (Exception e)
                {
                    return name;
                }
            }
        }

        public void ChangeLanguage(CultureInfo cultureInfo)
        {
            LocalizedProperties.LocalizedCulture = cultureInfo.Name;
            _cultureInfo = LocalizedProperties.Resource;
            // An empty property name tells WPF that all properties changed, so indexer bindings
            // refresh.
            OnPropertyChanged(string.Empty);
            System.Threading.Thread.CurrentThread.CurrentCulture = cultureInfo;
        }
    }
}
