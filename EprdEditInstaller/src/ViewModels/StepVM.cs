using EPRDCommon.WPF;

namespace EprdEditInstaller.ViewModels
{
    /// <summary>
    /// Ein Installationsschritt mit Titel; State wird nach erfolgreichem Abschluss gesetzt.
    /// </summary>
    public class StepVM : ViewModelBase
    {
        private bool _state;

        public StepVM(string title)
        {
            Title = title;
        }

        public string Title { get; }

        public bool State
        {
            get => _state;
            set { _state = value; RaisePropertyChanged(nameof(State)); }
        }
    }
}
