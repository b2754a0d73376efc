using Avalonia.Controls;

namespace ZalraNex;

/// <summary>
/// Main window that hosts the entire application UI.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Backing ViewModel instance exposed for convenience in code-behind.
    /// </summary>
    public MainViewModel ViewModel { get; }

    /// <summary>
    /// Creates the main window with the original command-line <paramref name="args"/>.
    /// </summary>
    public MainWindow(string[] args)
    {
        InitializeComponent();

        ViewModel = new MainViewModel(args);
        DataContext = ViewModel;
    }
}
