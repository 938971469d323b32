using System.ComponentModel;
using System.Windows.Data;
using EndpointAgentDeploymentTool.Services;

namespace EndpointAgentDeploymentTool.Converters
{
    /// <summary>
    /// Binding source of the l markup extension: the indexer gives the translated text of a key,
    /// and Invalidate makes every bound text read it again.
    /// </summary>
    public class Translator : INotifyPropertyChanged
    {
        #region Fields
        /// <summary>The one instance the bindings share.</summary>
        public static Translator Instance { get; } = new Translator();
        #endregion

        #region Properties
        /// <summary>
        /// Translated text of key in the current language; null for an unknown key.
        /// </summary>
        public string this[string key]
        {
            get { return TranslationService.GetValue(key); }
        }
        #endregion

        #region Events and methods
        /// <inheritdoc/>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Tells the bindings that every key may have a new text.
        /// </summary>
        public void Invalidate()
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(Binding.IndexerName));
        }
        #endregion
    }
}
