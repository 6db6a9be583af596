using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using NorleLor.ViewModels.ExtendedWindowViewModels;

namespace TracktItLights.Wpf.Views
{
    /// <summary>
    /// Interaction logic for ClassStudentSetupView.xaml: the local classes and pupils. The spreadsheet to import
    /// is chosen here and its file name handed to the view model's import command.
    /// </summary>
    public partial class ClassStudentSetupView : UserControl
    {
        public ClassStudentSetupView()
        {
            InitializeComponent();
        }

        private void OnImportPupilsClicked(object sender, RoutedEventArgs e)
        {
            var viewModel = DataContext as ClassStudentSetupViewModel;
            if (viewModel == null) return;

            // Only .xlsx files are listed. DefaultExt is added when a name is typed without an
            // extension.
            var openFile = new OpenFileDialog { DefaultExt = ".xlsx", Filter = "Spreadsheets (.xlsx)|*.xlsx" };
            // ShowDialog returns a bool?; both null and false mean the dialog was cancelled.
            if (openFile.ShowDialog() != true) return;

            // Only exceptions thrown before Execute returns are caught. Each one becomes a message
            // naming the file.
            try
            {
                viewModel.ImportPupilsCommand.Execute(openFile.FileName);
            }
            catch (Exception)
            {
                MessageBox.Show("The pupils could not be read from " + openFile.FileName + ".", "Import pupils");
            }
        }
    }
}
