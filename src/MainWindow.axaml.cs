/*
 * Builds the view model when constructed, publishes this window through the static Instance,
 * awaits a version check once the window has loaded, and opens a news page when the logo is
 * pressed.
 */
using System;
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Input;

namespace TM_Updater
{
    public partial class MainWindow : Window
    {
        public static MainWindow Instance;
        private static MainWindowViewModel _viewModel;
        
        public MainWindow()
        {
            InitializeComponent();
            Instance = this;
            _viewModel = new MainWindowViewModel();
            DataContext = _viewModel;
        }

        private void Logo_OnPointerPressed(object sender, PointerPressedEventArgs e)
        {
            // UseShellExecute lets the system's default handler open the URL; without it,
            // Process.Start would try to run the URL as an executable.
            Process.Start(new ProcessStartInfo("https://silverfen.example/category/news/") {UseShellExecute = true});
        }

        private async void Window_Loaded(object sender, EventArgs e)
        {
            await _viewModel.VersionCheck();
        }
    }
}
