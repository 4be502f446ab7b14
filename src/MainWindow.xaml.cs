using System;
using System.Linq;
using System.Windows;

namespace BelleVel.Launcher
{
    /// <summary>
    /// The launcher's window. Started with --demo, its view model only simulates a download.
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            DataContext = new MainViewModel(Environment.GetCommandLineArgs().Skip(1).Contains("--demo"));
        }
    }
}
