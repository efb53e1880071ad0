/*
 * Holds one combo box entry's display name and check state.
 */
using System.Windows.Controls;

namespace Win_Elite_App
{
    public class ComboBoxQueryItem
    {
        public string ItemName { get; set; }
        public bool IsChecked { get; set; }
    }
}
