/*
 * Lays out, draws and hit-tests a vertical list of menu entries whose bounds are held in one Rect.
 * Items are appended through AddMenuItem, which measures the longest name on the screen and gives
 * every item that text height, so the rectangle's height is the sum of item heights and its width
 * follows the longest name. CreateBitmap paints the entries top to bottom in list order, and the
 * point lookups walk the same order adding heights, so the drawing and the hit tests agree on
 * where each row sits.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows;
using Calrevel.IO;
using FENVAVEL.Logging;

namespace ValreTro.Common
{
    public class ContextMenu
    {
        /// <summary>
        /// X and Y come from SetLocation or a copy, while width and height are recomputed whenever
        /// items are added or Rectangle is read.
        /// </summary>
        private Rect rectangle;
        private float textHeight;
        private readonly Font font = new Font("Segoe UI", 12);

        public Rect Rectangle
        {
            get
            {
                // The width is remeasured on every read, so it always matches the current longest
                // name and ArrowWidth.
                SetWidthOfRectangle();
                return rectangle;
            }
        }

        public List<ContextMenuItem> MenuItems { get; private set; }

        /// <summary>
        /// Zero until CreateBitmap runs; after that, later width measurements include it, which
        /// also widens the area the hit tests accept.
        /// </summary>
        public int ArrowWidth { get; private set; }

        /// <summary>
        /// Reads the rectangle field rather than the property, so it uses the width from the last
        /// measurement. The bitmap is wider than the rectangle by the arrow image's width: a 120
        /// wide rectangle with a 10 pixel arrow gives a 130 pixel bitmap, with the arrow drawn at x
        /// = 110.
        /// </summary>
        public Bitmap CreateBitmap(Bitmap arrow)
        {
            Bitmap bitmap = new Bitmap((int)rectangle.Width + arrow.Size.Width, (int)rectangle.Height);
            ArrowWidth = arrow.Size.Width;

            using (Graphics g = Graphics.FromImage(bitmap))
            {
                g.FillRectangle(new SolidBrush(Color.LightGray), 0F, 0F, (float)rectangle.Width + arrow.Size.Width, (float)rectangle.Height);

                int y = 0;
                foreach (ContextMenuItem menuItem in MenuItems)
                {
                    Rectangle menuItemRect = new Rectangle(0, y, (int)rectangle.Width + arrow.Size.Width, (int)menuItem.Height);
                    if (menuItem.Hoover)
                    {
                        g.FillRectangle(new SolidBrush(Color.DarkGray), menuItemRect);
                    }
                    
                    if (menuItem.HasSubMenu)
                    {
                        // The arrow is drawn only when the submenu has at least one item, half the
                        // arrow's height below the top of the row.
                        g.DrawImage(arrow, new System.Drawing.Point((int)rectangle.Width - arrow.Size.Width, y + arrow.Size.Height / 2));
                    }

                    g.DrawString(menuItem.Name, font, System.Drawing.Brushes.Black, menuItemRect);
                    y = y + (int)menuItem.Height;
                }
            }

            return bitmap;
        }

        public ContextMenu()
        {
            ArrowWidth = 0;
            rectangle = new Rect();
            MenuItems = new List<ContextMenuItem>();
        }

        /// <summary>
        /// Chaining to the parameterless constructor guarantees that MenuItems exists before
        /// CopyFrom clears and refills it.
        /// </summary>
        public ContextMenu(ContextMenu copyFrom)
            : this()
        {
            CopyFrom(copyFrom);
        }

        public void SetLocation(System.Windows.Point point)
        {
            rectangle.X = point.X;
            rectangle.Y = point.Y;
        }

        /// <summary>
        /// Searches this menu only, without going into nested submenus. The point must lie between
        /// the left edge and 25 past the right edge. Rows include both of their edges, so a point
        /// on a shared border matches the upper item: with rectangle.Y = 100 and two items of
        /// height 20, y = 120 returns the first item and y = 121 the second.
        /// </summary>
        public ContextMenuItem GetSubMenuItemByPoint(System.Windows.Point point)
        {
            if (point.X >= rectangle.X)
            {
                if (point.X <= rectangle.TopRight.X + 25)
                {
                    double posY = 0;

                    for (int i = 0; i < MenuItems.Count; i++)
                    {
                        TraceQueue.TraceOld(this, TracingLevel.VERBOSE, "GetSubMenuItemByPoint MenuItems.Count {0}, Point {1}, {2}, Rect {3}, {4}, {5}, {6} {7}.", MenuItems.Count, point.X, point.Y, rectangle.X, rectangle.Y, rectangle.Y + posY, rectangle.Y + posY + MenuItems[i].Height, MenuItems[i].Name);
                        if (point.Y >= rectangle.Y + posY && point.Y <= rectangle.Y + posY + MenuItems[i].Height)
                        {
                            TraceQueue.TraceOld(this, TracingLevel.VERBOSE, "GetSubMenuItemByPoint found index {0}.", i);
                            return MenuItems[i];
                        }

                        posY += MenuItems[i].Height;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Inside this menu's horizontal band, rows are searched the same way as in
        /// GetSubMenuItemByPoint. Outside it, each existing submenu is tested against its own
        /// rectangle; the entry hit there is marked hovered, and the item in this menu that owns
        /// that submenu is returned. Only one level of nesting is searched.
        /// </summary>
        public ContextMenuItem GetMenuItemByPoint(System.Windows.Point point)
        {
            if (MenuItems != null)
            {
                if (point.X >= rectangle.X && point.X <= rectangle.TopRight.X + 25)
                {
                    double posY = 0;

                    for (int i = 0; i < MenuItems.Count; i++)
                    {
                        TraceQueue.TraceOld(this, TracingLevel.VERBOSE, "GetMenuItemByPoint MenuItems.Count {0}, Point {1}, {2}, Rect {3}, {4}, {5}, {6} {7}.", MenuItems.Count, point.X, point.Y, rectangle.X, rectangle.Y, rectangle.Y + posY, rectangle.Y + posY + MenuItems[i].Height, MenuItems[i].Name);
                        if (point.Y >= rectangle.Y + posY && point.Y <= rectangle.Y + posY + MenuItems[i].Height)
                        {
                            TraceQueue.TraceOld(this, TracingLevel.VERBOSE, "GetMenuItemByPoint found index {0}.", i);
                            return MenuItems[i];
                        }

                        posY += MenuItems[i].Height;
                    }
                }
                else
                {
                    for (int i = 0; i < MenuItems.Count; i++)
                    {
                        if (MenuItems[i].SubMenu != null)
                        {
                            // Clearing hover on the whole submenu first leaves at most one entry
                            // hovered after the search, and none when the point misses.
                            ResetHoover(MenuItems[i].SubMenu);
                            var item = MenuItems[i].SubMenu.GetSubMenuItemByPoint(point);
                            if (item != null)
                            {
                                item.Hoover = true;
                                return MenuItems[i];
                            }

                            TraceQueue.TraceOld(this, TracingLevel.VERBOSE, "GetMenuItemByPoint not found in sub menu.");

                        }
                        else
                        {
                            TraceQueue.TraceOld(this, TracingLevel.VERBOSE, "GetMenuItemByPoint menu has no sub menu.");
                        }
                    }

                    TraceQueue.TraceOld(this, TracingLevel.VERBOSE, "Point {0} out of bounds {1}, {2}.", point.X, rectangle.X, rectangle.TopRight.X + 25);
                }
            }
            else
            {
                TraceQueue.TraceOld(this, TracingLevel.ERROR, "GetMenuItemByPoint MenuItems is null.");
            }

            return null;
        }

        private void ResetHoover(ContextMenu contextMenu)
        {
            foreach (ContextMenuItem menuItem in contextMenu.MenuItems)
            {
                menuItem.Hoover = false;
            }
        }

        /// <summary>
        /// The width is measured first because that step also refreshes textHeight. textHeight then
        /// replaces the item's own Height, and only after that is the total height summed.
        /// </summary>
        public void AddMenuItem(ContextMenuItem menuItem)
        {
            if (MenuItems == null)
            {
                MenuItems = new List<ContextMenuItem>();
            }
            
            MenuItems.Add(menuItem);
            SetWidthOfRectangle();
            menuItem.Height = textHeight;
            rectangle.Height = MenuItems.Sum(x => x.Height);
        }

        /// <summary>
        /// Chooses the name with the most characters, which may differ from the widest rendered
        /// name. The width is the measured width plus 25 plus ArrowWidth. When there are no items,
        /// nothing changes.
        /// </summary>
        private void SetWidthOfRectangle()
        {
            if (MenuItems != null && MenuItems.Count > 0)
            {
                var longest = MenuItems.OrderByDescending(x => x.Name.Length).First();
                SizeF width;
                using (var graphics = Graphics.FromHwnd(IntPtr.Zero))
                {
                    width = graphics.MeasureString(longest.Name, font);
                }

                rectangle.Width = width.Width + 25F + ArrowWidth;
                textHeight = width.Height;
            }
        }

        /// <summary>
        /// Takes the location from the source's Rectangle property, then adds deep copies of each
        /// item. Adding them recomputes width and height using this menu's own ArrowWidth, which is
        /// not copied.
        /// </summary>
        public virtual void CopyFrom(ContextMenu copyFrom)
        {
            rectangle = copyFrom.Rectangle;
            MenuItems.Clear();
            foreach (var menuItem in copyFrom.MenuItems)
            {
                var mi = new ContextMenuItem();
                mi.CopyFrom(menuItem);
                AddMenuItem(mi);
            }
        }

        public override bool Equals(object obj)
        {
            var other = obj as ContextMenu;

            if (other == null) return false;
            if (!rectangle.Equals(other.Rectangle)) return false;
            if (MenuItems.Count != other.MenuItems.Count) return false;

            for (int i = 0; i < MenuItems.Count; i++)
            {
                if (!MenuItems[i].Equals(other.MenuItems[i]))
                {
                    return false;
                }
            }


            return true;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Writes the Rectangle, an int item count, then each item in list order; startIndex ends
        /// just past the data, and the buffer must already be large enough.
        /// </summary>
        public virtual void Serialize(byte[] buffer, ref int startIndex)
        {
            buffer.WriteRect(ref startIndex, this.Rectangle);
            buffer.WriteInt(ref startIndex, this.MenuItems.Count);

            foreach (ContextMenuItem menuItem in this.MenuItems)
            {
                menuItem.Serialize(buffer, ref startIndex);
            }

        }

        /// <summary>
        /// When at least one item is read, adding it replaces the stored width, the stored height
        /// and each item's stored Height with fresh measurements. With zero items, the rectangle
        /// that was read is kept.
        /// </summary>
        public virtual void Deserialize(byte[] buffer, ref int startIndex)
        {
            rectangle = buffer.ReadRect(ref startIndex);
            this.MenuItems.Clear();
            var menuItemCount = buffer.ReadInt(ref startIndex);
            for (int i = 0; i < menuItemCount; i++)
            {
                var menuItem = new ContextMenuItem();
                menuItem.Deserialize(buffer, ref startIndex);
                this.AddMenuItem(menuItem);
            }
        }
    }
}
