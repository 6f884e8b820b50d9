/*
 * Code-behind for the main window; its constructor loads the window's XAML layout.
 */
using Avalonia.Controls;

namespace BelveRa;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }
}
