using System.Windows;

namespace SyncView.Server
{
    /// <summary>
    /// The server program's Application; the server views reach the main window through
    /// App.Current. The program's start (Main and its first window) belongs with it.
    /// </summary>
    public partial class App : Application
    {
    }
}
