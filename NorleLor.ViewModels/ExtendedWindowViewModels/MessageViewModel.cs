/*
 * Empty view model for the message view, with no members beyond its base class.
 */
using NorleLor.ViewModels.Base;
using NorleLor.ViewModels.Interfaces;
using NorleLor.ViewModels.Interfaces.ExpandedWindowInterfaces;

namespace NorleLor.ViewModels.ExtendedWindowViewModels
{
    public class MessageViewModel : BaseViewModel, IMessageViewModel, IViewModel
    {
        #region Constructor
        public MessageViewModel()
        {
        }
        #endregion
    }
}
