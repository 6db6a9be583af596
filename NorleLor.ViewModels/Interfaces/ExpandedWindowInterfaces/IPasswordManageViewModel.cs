namespace NorleLor.ViewModels.Interfaces.ExpandedWindowInterfaces
{
    /// <summary>
    /// Should be applied to any view model relating to a window that lets a user manage a password.
    /// </summary>
    public interface IPasswordManageViewModel
    {
        void Refresh();
    }
}
