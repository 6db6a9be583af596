using System.Windows.Media;
using NorleLor.Models.StandardModels;

namespace NorleLor.ViewModels.ItemViewModels
{
    /// <summary>
    /// A detention group to pick for a detention behaviour.
    /// </summary>
    public class DetentionGroupViewModel
    {
        public BehaviourDetentionGroup DetentionGroup { get; set; }
        /// <summary>
        /// Held as a uint, the same form the other item view models use for colours.
        /// </summary>
        public uint Colour { get; set; }
        public ImageSource Image { get; set; }
    }
}
