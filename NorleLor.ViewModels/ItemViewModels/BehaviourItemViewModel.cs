using System.Windows.Media;
using NorleLor.Models.StandardModels;

namespace NorleLor.ViewModels.ItemViewModels
{
    /// <summary>
    /// A behaviour to pick, in its category's colour.
    /// </summary>
    public class BehaviourItemViewModel
    {
        public Behaviour Behaviour { get; set; }
        /// <summary>
        /// Held as a uint, the same form the other item view models use for colours.
        /// </summary>
        public uint Colour { get; set; }
        public ImageSource Image { get; set; }
    }
}
