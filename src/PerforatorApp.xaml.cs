using System.Windows;

namespace Perforator
{
    /// <summary>
    /// The application; its StartupUri opens the main window.
    /// </summary>
    public partial class PerforatorApp: Application
    {
    }
}
