using System.Windows.Controls;

namespace SyncView
{
    /// <summary>
    /// The views' own expander type: a plain Expander that holds the settings page of the client's
    /// main page and of each server group.
    /// </summary>
    public class CustomerExpander : Expander
    {
    }
}
