/*
 * Drives the installer wizard. The constructor builds an ordered list that pairs each page with
 * the object that handles it, and the Next, Prior and Abort buttons move through that list. Moving
 * forward first asks PageIsValid, then lets the page write its values into the shared
 * MainVM.Params. Showing a page navigates the frame and then calls StartAction. Going back skips
 * both validation and GetParams.
 */
using EprdEditInstaller.ViewModels;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace EprdEditInstaller.Views
{
    /// <summary>
    /// Zeigt die Seiten des Assistenten nacheinander: vor dem Verlassen einer Seite werden
    /// PageIsValid und GetParams gefragt, beim Anzeigen wird StartAction gerufen.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The key is the page shown in the frame and the value is its handler; for the type-select
        /// page both are the same object.
        /// </summary>
        private readonly List<KeyValuePair<Page, IPageHandling>> _pages = new List<KeyValuePair<Page, IPageHandling>>();
        private int _index;

        public MainWindow()
        {
            InitializeComponent();
            DataContext = MainVM.Instance;

            TypeSelectPage typeSelect = new TypeSelectPage();
            FullinstallPageVM step1 = new FullinstallPageVM(1);
            FullinstallPageVM step2 = new FullinstallPageVM(2);
            _pages.Add(new KeyValuePair<Page, IPageHandling>(typeSelect, typeSelect));
            _pages.Add(new KeyValuePair<Page, IPageHandling>(new FullInstallPage(step1), step1));
            _pages.Add(new KeyValuePair<Page, IPageHandling>(new FullInstallPage(step2), step2));
            ShowPage(0);
        }

        private void ShowPage(int index)
        {
            _index = index;
            PageFrame.Navigate(_pages[index].Key);
            _pages[index].Value.StartAction();
        }

        private void Next_Click(object sender, RoutedEventArgs e)
        {
            IPageHandling page = _pages[_index].Value;
            if (!page.PageIsValid())
                return;
            page.GetParams(MainVM.Instance.Params);
            // On the last page Next still validates and collects the parameters, but the same page
            // stays shown.
            if (_index + 1 < _pages.Count)
                ShowPage(_index + 1);
        }

        private void Prior_Click(object sender, RoutedEventArgs e)
        {
            if (_index > 0)
                ShowPage(_index - 1);
        }

        private void Abort_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
