using System.Windows;
using System.Windows.Controls;
using StringTable = App.Strings.StringTable;

namespace AllaRo
{
    /// <summary>
    /// Tells the user that a virtual machine was found; start-up shuts down once it is closed.
    /// </summary>
    public class VirtualDetectedWindow : Window
    {
        public VirtualDetectedWindow()
        {
            Title = StringTable.CachedText1759();
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Content = new TextBlock
            {
                Text = StringTable.VirtualDetectedText(),
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 420,
                Margin = new Thickness(24)
            };
        }
    }
}
