/*
 * Contract for a report view model; ClearReports's clearLoggedEvents argument defaults to true.
 */
namespace NorleLor.ViewModels.Interfaces.ExpandedWindowInterfaces
{
    public interface IReportViewModel : IViewModel
    {
        void ClearReports(bool clearLoggedEvents = true);

        void GetDefaultClassReport();
    }
}
