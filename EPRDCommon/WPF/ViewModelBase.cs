using System.ComponentModel;

namespace EPRDCommon.WPF
{
    /// <summary>
    /// Basis der ViewModels: Änderungsmeldung und Validierung (IDataErrorInfo) über die beiden
    /// Validierungsmethoden der abgeleiteten Klasse.
    /// </summary>
    public abstract class ViewModelBase : INotifyPropertyChanged, IDataErrorInfo
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>Fehlertext zur Eigenschaft, leer wenn gültig.</summary>
        public virtual string OnValidateProperty(string propertyName)
        {
            return "";
        }

        /// <summary>Fehlertext zum ganzen Objekt, leer wenn gültig.</summary>
        public virtual string OnValidateObject()
        {
            return "";
        }

        public string this[string columnName] => OnValidateProperty(columnName);

        public string Error => OnValidateObject();

        public bool IsValid()
        {
            return string.IsNullOrEmpty(OnValidateObject());
        }
    }
}
