/*
 * Carries the context menu to open and the index of the sub-menu page to show.
 */
using System;

namespace ValreTro.Common
{
    public class OpenMenuEventArgs : EventArgs
    {
        public ContextMenu Menu { get; set; }
        public int SubMenuPageIndex { get; set; }
    }
}
