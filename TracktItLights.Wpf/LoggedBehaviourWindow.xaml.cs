/*
 * Shows a short-lived window for a behaviour that has just been logged, with the behaviour's icon
 * and a sound chosen by whether its category is positive. The window closes itself about a second
 * after construction, or sooner on any mouse press. The constructor sets up a one-shot
 * DispatcherTimer, loads the icon, plays the sound and only then starts the timer. CleanUpTimer
 * lets a caller stop that timer early.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using NorleLor.Models.StandardModels;
using Prop = TracktItLights.Wpf.Properties;
using System.Windows.Threading;
using System.Media;
using ProjectConstants;

namespace TracktItLights.Wpf
{
    /// <summary>
    /// Interaction logic for LoggedBehaviourWindow.xaml
    /// </summary>
    public partial class LoggedBehaviourWindow : Window
    {
        public LoggedBehaviourWindow(Behaviour behaviour, BehaviourCategory category)
        {
            PreviewMouseDown += LoggedBehaviourWindow_PreviewMouseDown;
            _timer = new DispatcherTimer();
            _timer.Interval = TimeSpan.FromSeconds(1);
            // The handler stops and clears the timer on its first tick, so Close runs once, about
            // one second after Start.
            _timer.Tick += (s, e) =>
            {
                _timer.Stop();
                _timer = null;
                Close();
            };
  
            SelectedBehaviour = behaviour;
            SelectedBehaviourCategory = category;
            //Set the src property to the icon, checking if this a Standard is created IE Talking off Task, in which case there is no icon
            var src = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), ICON_FOLDER, behaviour.Icon);
            // If the icon file does not exist, Image stays null and no icon is shown.
            if (File.Exists(src))
            {
                // Image is an auto-property with no change notification, so it is assigned before
                // InitializeComponent and is already in place when the markup loads.
                Image = new BitmapImage(new Uri(src));
            }
            InitializeComponent();

            if (category.IsPositive)
            {
                // The sound path is the folder of the executing assembly followed by
                // "/Resources/success.wav". If that file is missing, a positive category plays
                // nothing.
                string soundLocation = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "/Resources/success.wav";
                if (File.Exists(soundLocation))
                    using (SoundPlayer player = new SoundPlayer(soundLocation))
                    {
                        player.Play();
                    }
            }
            else
            {
                SystemSounds.Exclamation.Play();
            }
            

            // The timer starts last, so the one-second countdown begins after the sound has
            // started.
            _timer.Start();
        }
        /// <summary>
        /// PreviewMouseDown tunnels before child controls handle the press, so any button press
        /// anywhere in the window closes it early.
        /// </summary>
        private void LoggedBehaviourWindow_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            Close();
        }
        /// <summary>
        /// Stops and clears the auto-close timer. A repeat call does nothing because of the null
        /// check.
        /// </summary>
        public void CleanUpTimer()
        {
            if (_timer != null)
            {
                _timer.Stop();
                _timer = null;
            }
        }

        public Behaviour SelectedBehaviour { get; set; }
        public ImageSource Image { get; set; }
        public BehaviourCategory SelectedBehaviourCategory { get; set; }
        private DispatcherTimer _timer;
        private const string ICON_FOLDER = "Icons";

    }
}
