/*
 * Plain holder pairing an event log report with an image, with no change notification.
 */
using System.Windows.Media;
using NorleLor.Models.Reporting;

namespace NorleLor.ViewModels.ItemViewModels
{
    public class LoggedEventItemViewModel
    {
        public EventLogReport EventLogReport { get; set; }
        public ImageSource Image { get; set; }
    }
}
