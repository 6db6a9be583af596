/*
 * Bindable item for one behaviour category, holding an id, a colour value, a total count, positive
 * and selected flags, and a sort order. Every setter returns early when the value is unchanged, so
 * OnPropertyChanged fires only on real changes. The class holds data only, with no commands and no
 * calls out, so whatever fills it sets each property directly.
 */
using System;
using NorleLor.Models.Reporting;
using NorleLor.ViewModels.Base;

namespace NorleLor.ViewModels.ItemViewModels
{
    public class ReportBehaviourCategoryItemViewModel : BaseViewModel
    {
        private Guid _id;
        public Guid Id
        {
            get => _id;
            set
            {
                // Equals(object, object) boxes both Guids but still compares them by value.
                if (Equals(_id,value))
                {
                    return;
                }

                _id = value;
                OnPropertyChanged();
            }
        }

        private uint _colour;
        public uint Colour
        {
            get => _colour;
            set
            {
                // Colour is stored as a raw uint and passed through unchanged; nothing here
                // converts it.
                if (_colour == value)
                {
                    return;
                }

                _colour = value;
                OnPropertyChanged();
            }
        }

        private int _totalCount;
        public int TotalCount
        {
            get => _totalCount;
            set
            {
                // No range check, so any int, negative included, is accepted and notified.
                if (_totalCount == value)
                {
                    return;
                }

                _totalCount = value;
                OnPropertyChanged();
            }
        }

        private bool _isPositive;
        public bool IsPositive
        {
            get => _isPositive;
            set
            {
                if (_isPositive == value)
                {
                    return;
                }

                _isPositive = value;
                OnPropertyChanged();
            }
        }

        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected == value)
                {
                    return;
                }

                _isSelected = value;
                OnPropertyChanged();
            }
        }

        private int _order;
        public int Order
        {
            get => _order;
            set
            {
                // Order is a plain integer with no range or uniqueness check; whatever sorts these
                // items has to cope with duplicates.
                if (_order == value)
                {
                    return;
                }

                _order = value;
                OnPropertyChanged();
            }
        }
    }
}
