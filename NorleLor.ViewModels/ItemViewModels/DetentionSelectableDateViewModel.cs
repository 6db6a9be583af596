using System;

namespace NorleLor.ViewModels.ItemViewModels
{
    /// <summary>
    /// A school day on which a detention can be booked, unless the pupils already have one.
    /// </summary>
    public class DetentionSelectableDateViewModel
    {
        /// <summary>
        /// Immutable: the date and its availability are fixed at construction, so a change needs a
        /// new item.
        /// </summary>
        public DetentionSelectableDateViewModel(DateTime date, bool isAvailable)
        {
            Date = date;
            IsAvailable = isAvailable;
        }

        public DateTime Date { get; }
        public bool IsAvailable { get; }
    }
}
