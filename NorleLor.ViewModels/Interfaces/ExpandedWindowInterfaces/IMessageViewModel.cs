namespace NorleLor.ViewModels.Interfaces.ExpandedWindowInterfaces
{
    /// <summary>
    /// Should be applied to the view model of the message window.
    /// </summary>
    public interface IMessageViewModel
    {
    }
}
