/*
 * Flashes the control when its StudentItemViewModel raises UpdatedHandler. It subscribes on Loaded
 * and unsubscribes on Unloaded. Each update replays AlertStoryboard from the control's resources.
 * When the flag is true, it first paints FlashBorder with the view model's FlashColour and resets
 * it to transparent once the storyboard completes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NorleLor.ViewModels.ItemViewModels;
using TracktItLights.Wpf.Converters;
using System.Windows.Media.Animation;
using System;
using ProjectConstants;

namespace TracktItLights.Wpf.UserControls
{
    /// <summary>
    /// Interaction logic for StudentItemViewModelUserControl.xaml
    /// </summary>
    public partial class StudentItemViewModelUserControl : UserControl
    {
        public StudentItemViewModelUserControl()
        {
            this.Loaded += StudentItemViewModelUserControl_Loaded;
            this.Unloaded += StudentItemViewModelUserControl_Unloaded;
            InitializeComponent();
        }

        /// <summary>
        /// Detaching here stops a view model that outlives the control from keeping it referenced
        /// through the event.
        /// </summary>
        private void StudentItemViewModelUserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            if (_alertStoryboard != null)
            {
                _alertStoryboard = null;
            }
            if (_viewModel != null)
            {
                _viewModel.UpdatedHandler -= _viewModel_UpdatedHandler;
            }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // The storyboard is looked up again on Loaded, so this lookup only matters if an
            // update arrives between template application and load.
            var storyboard = this.Resources["AlertStoryboard"] as Storyboard;
            if (storyboard == null) return;
            this._alertStoryboard = storyboard;
        }

        private void StudentItemViewModelUserControl_Loaded(object sender, RoutedEventArgs e)
        {
            this._alertStoryboard = this.Resources["AlertStoryboard"] as Storyboard;
            // DataContext is read only at load; a later change of DataContext is not followed.
            this._viewModel = this.DataContext as StudentItemViewModel;
            if (this._viewModel == null) return;
            _viewModel.UpdatedHandler += _viewModel_UpdatedHandler;
        }

        /// <summary>
        /// With e false, the storyboard replays without changing the background. With no storyboard
        /// found, the update is ignored.
        /// </summary>
        private void _viewModel_UpdatedHandler(object sender, bool e)
        {
            if (this._alertStoryboard == null) return;
            if (e)
            {
                var flashConverter = new UIntToSolidColourBrushConverter();
                this.FlashBorder.Background = flashConverter.Convert(_viewModel.FlashColour, null, null, null) as SolidColorBrush;
                // The Completed handler is attached per flash and removed when it fires, so plain
                // replays do not clear the background.
                this._alertStoryboard.Completed += _alertStoryboard_Completed;
            }
            this._alertStoryboard.Begin();
        }

        private void _alertStoryboard_Completed(object sender, EventArgs e)
        {
            // Resets the flash colour once the animation ends.
            this.FlashBorder.Background = new SolidColorBrush(Colors.Transparent);
            if (this._alertStoryboard != null)
            {
                this._alertStoryboard.Completed -= _alertStoryboard_Completed;
            }
        }

        private StudentItemViewModel _viewModel;
        private Storyboard _alertStoryboard;
    }
}
