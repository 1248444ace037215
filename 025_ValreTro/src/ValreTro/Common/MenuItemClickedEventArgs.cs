/*
 * Carries the clicked menu item's ID, a PixelSpaceID and an absolute point for a menu item click
 * event.
 */
using System;
using System.Windows;

namespace ValreTro.Common
{
    public class MenuItemClickedEventArgs : EventArgs
    {
        public int ID { get; set; }
        public int PixelSpaceID { get; set; }
        public Point AbsPoint { get; set; }
    }
}
