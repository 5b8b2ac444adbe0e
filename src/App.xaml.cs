using System.Windows;

namespace RecoverySD
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Path of the target SD card, shared across windows.
        /// </summary>
        public string SDPath;
        /// <summary>
        /// Update branch chosen for this run, shared across windows.
        /// </summary>
        public UpdateService.Mode Mode;
    }
}
