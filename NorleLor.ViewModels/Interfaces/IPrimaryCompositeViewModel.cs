namespace NorleLor.ViewModels.Interfaces
{
    /// <summary>
    /// Should be applied to the view model of the main window.
    /// </summary>
    public interface IPrimaryCompositeViewModel
    {
    }
}
