using System.Windows.Documents;

namespace Win_Elite_App.Helpers
{
    /// <summary>
    /// A text icon named by Icon ("Edit", "Undo"), for use inside a TextBlock.
    /// </summary>
    public class FontAwesome : Run
    {
        private string icon;

        public string Icon
        {
            get { return icon; }
            set
            {
                icon = value;
                Text = value == "Edit" ? "\u270E" : value == "Undo" ? "\u21B6" : "";
            }
        }
    }
}
