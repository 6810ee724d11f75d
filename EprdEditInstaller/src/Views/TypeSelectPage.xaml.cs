/*
 * Installer page where the user picks between migrating existing data and a new installation,
 * using two flags on a private view model bound as the DataContext. GetParams turns the choice
 * into the Mode parameter that the database stage of the full-install page reads.
 */
using EprdEditInstaller.ViewModels;
using EPRDCommon.WPF;
using System.Collections.Generic;
using System.Windows.Controls;

namespace EprdEditInstaller.Views
{
    /// <summary>
    /// Interaktionslogik für TypeSelectPage.xaml
    /// </summary>
    public partial class TypeSelectPage : Page, IPageHandling
    {
        public TypeSelectPage()
        {
            InitializeComponent();
            // _model is a field initializer, so it already exists when the constructor body runs.
            this.DataContext = _model;
        }


        private sealed class ViewModel : ViewModelBase
        {
            /// <summary>
            /// Migration is preselected, so Mode is "1" unless the user changes it.
            /// </summary>
            private bool _migration = true;
            private bool _newInstall;

            public bool Migration
            {
                get => _migration;
                set
                {
                    if (_migration == value)
                        return;
                    _migration = value;
                    RaisePropertyChanged(nameof(Migration));
                }
            }

            public bool NewInstall
            {
                get => _newInstall;
                set
                {
                    if (_newInstall == value)
                        return;
                    _newInstall = value;
                    RaisePropertyChanged(nameof(NewInstall));
                }
            }

            public override string OnValidateObject()
            {
                return "";
            }

            public override string OnValidateProperty(string propertyName)
            {
                return "";
            }
        }


        private readonly ViewModel _model = new ViewModel();


        public bool PageIsValid()
        {
            return _model.IsValid();
        }


        /// <summary>
        /// If both flags are true, "2" wins because it is written last. If neither is true, any
        /// existing Mode entry is left unchanged.
        /// </summary>
        public void GetParams(Dictionary<string, string> p)
        {
            if (_model.Migration)
                p[@"Mode"] = @"1";
            if (_model.NewInstall)
                p[@"Mode"] = @"2";
        }

        /// <summary>
        /// The choice only takes effect through GetParams, so no action runs here.
        /// </summary>
        public void StartAction()
        {
            
        }
    }
}
