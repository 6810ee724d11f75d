/*
 * Shows one full-install step and binds it to the given view model, which MainWindow also keeps as
 * that page's handler.
 */
using EprdEditInstaller.ViewModels;
using System.Windows.Controls;

namespace EprdEditInstaller.Views
{
    /// <summary>
    /// Interaktionslogik für FullInstallPage.xaml
    /// </summary>
    public partial class FullInstallPage : Page
    {
        public FullInstallPage(FullinstallPageVM model)
        {
            InitializeComponent();
            DataContext = model;
        }
    }
}
