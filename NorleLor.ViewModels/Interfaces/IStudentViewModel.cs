namespace NorleLor.ViewModels.Interfaces
{
    /// <summary>
    /// Should be applied to the view model that shows the pupils of a class.
    /// </summary>
    public interface IStudentViewModel
    {
    }
}
