using System.Windows;
using Microsoft.Win32;

namespace SyncView
{
    /// <summary>
    /// Subscribes a window or view to SystemEvents.UserPreferenceChanged only while it is in use.
    /// The static event would otherwise keep a closed window, or a view that has left the tree, alive.
    /// </summary>
    static class UserPreferenceSubscription
    {
        /// <summary>
        /// The window gets the handler now and drops it when it closes.
        /// </summary>
        public static void AttachUntilClosed(Window window, UserPreferenceChangedEventHandler handler)
        {
            SystemEvents.UserPreferenceChanged += handler;
            window.Closed += delegate { SystemEvents.UserPreferenceChanged -= handler; };
        }

        /// <summary>
        /// The view holds the handler while it is loaded.
        /// </summary>
        public static void AttachWhileLoaded(FrameworkElement view, UserPreferenceChangedEventHandler handler)
        {
            view.Loaded += delegate { SystemEvents.UserPreferenceChanged += handler; };
            view.Unloaded += delegate { SystemEvents.UserPreferenceChanged -= handler; };
        }
    }
}
