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

        public abstract string OnValidateProperty(string propertyName);

        public abstract string OnValidateObject();

        public string this[string columnName] => OnValidateProperty(columnName);

        public string Error => OnValidateObject();

        public bool IsValid()
        {
            return string.IsNullOrEmpty(OnValidateObject());
        }
    }
}
