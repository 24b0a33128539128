using System.Windows.Controls;

namespace SyncView
{
    /// <summary>
    /// The views' own button type: a plain Button that the title bars and the settings pages
    /// declare, so handlers can tell it apart by type (e.Source as CustomerButton) and read its Tag.
    /// </summary>
    public class CustomerButton : Button
    {
    }
}
