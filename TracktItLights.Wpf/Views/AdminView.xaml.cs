using System.Windows.Controls;
using NorleLor.ViewModels.ExtendedWindowViewModels;
using NorleLor.ViewModels.ItemViewModels;

namespace TracktItLights.Wpf.Views
{
    /// <summary>
    /// Interaction logic for AdminView.xaml: the incident reports. Both lists show the view model's selected report,
    /// and a report clicked in either one becomes the selected report (two lists bound two-way to the one property would
    /// each clear it when the other's report is selected).
    /// </summary>
    public partial class AdminView : UserControl
    {
        public AdminView()
        {
            InitializeComponent();
        }

        private void OnReportSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var viewModel = DataContext as AdminViewModel;
            var report = ((ListBox)sender).SelectedItem as IncidentReportViewModel;
            // A cleared selection, an item that is not a report, or a missing view model leaves
            // the selected report unchanged.
            if (viewModel == null || report == null) return;

            viewModel.SelectedReport = report;
        }
    }
}
