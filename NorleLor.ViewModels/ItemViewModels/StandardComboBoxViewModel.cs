/*
 * Plain text-and-integer pair with no change notification, usable as one combo box entry.
 */
namespace NorleLor.ViewModels.ItemViewModels
{
    public class StandardComboBoxViewModel
    {
        public string Text { get; set; }
        public int Value { get;set; }
    }
}
