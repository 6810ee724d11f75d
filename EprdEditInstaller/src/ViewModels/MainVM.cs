/*
 * Holds the shared state of the installer wizard, reached through the static Instance. Its private
 * constructor copies every appSettings entry into Params and reads PostgresPwd separately. The
 * window later lets each page add to or overwrite Params when it is left. Each navigation property
 * raises PropertyChanged, so buttons bound to it follow when a page changes it.
 */
using EPRDCommon.WPF;
using System.Collections.Generic;
using System.Configuration;
using System.Windows;

namespace EprdEditInstaller.ViewModels
{
    /// <summary>
    /// Gemeinsamer Zustand des Assistenten: die Parameter (Vorgaben aus der App.config, ergänzt
    /// durch die Seiten), das Postgres-Passwort und die Navigationsschaltflächen.
    /// </summary>
    public class MainVM : ViewModelBase
    {
        private bool _navEnabled = true;
        private Visibility _priorVisibility = Visibility.Visible;
        private Visibility _abortVisibility = Visibility.Visible;
        private Visibility _nextVisibility = Visibility.Visible;

        /// <summary>
        /// The constructor is private, so this is the only instance, and every page reads and
        /// writes the same Params.
        /// </summary>
        public static MainVM Instance { get; } = new MainVM();

        public Dictionary<string, string> Params { get; } = new Dictionary<string, string>();

        public string PostgresPwd { get; set; }

        private MainVM()
        {
            foreach (string key in ConfigurationManager.AppSettings.AllKeys)
                Params[key] = ConfigurationManager.AppSettings[key];
            PostgresPwd = ConfigurationManager.AppSettings["PostgresPwd"];
        }

        public bool NavEnabled
        {
            get => _navEnabled;
            set { _navEnabled = value; RaisePropertyChanged(nameof(NavEnabled)); }
        }

        public Visibility PriorVisibility
        {
            get => _priorVisibility;
            set { _priorVisibility = value; RaisePropertyChanged(nameof(PriorVisibility)); }
        }

        public Visibility AbortVisibility
        {
            get => _abortVisibility;
            set { _abortVisibility = value; RaisePropertyChanged(nameof(AbortVisibility)); }
        }

        public Visibility NextVisibility
        {
            get => _nextVisibility;
            set { _nextVisibility = value; RaisePropertyChanged(nameof(NextVisibility)); }
        }
    }
}
