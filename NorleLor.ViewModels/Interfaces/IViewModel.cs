namespace NorleLor.ViewModels.Interfaces
{
    /// <summary>
    /// Marks a view model.
    /// </summary>
    public interface IViewModel
    {
    }
}
