/*
 * Represents one menu entry together with an optional nested menu. A submenu can be assigned
 * directly or fetched through GetSubMenu, which asks the OpenMenuEvent subscribers for it and
 * keeps the answer. Clicks are reported to MenuItemClicked along with this item's ID. CopyFrom,
 * Equals and the binary Serialize/Deserialize pair go into SubMenu through ContextMenu's matching
 * methods, and CopyFrom and the binary pair also go into Parent.
 */
using System;
using System.Windows;
using Calrevel.IO;

namespace ValreTro.Common
{
    public class ContextMenuItem
    {
        public event OpenMenuEventHandler OpenMenuEvent;

        public event MenuItemClickedEventHandler MenuItemClicked;

        public string Name { get; set; }

        /// <summary>
        /// hoover
        /// </summary>
        public bool Hoover { get; set; }

        public bool Enabled { get; set; }
        
        public float Height { get; set; }

        /// <summary>
        /// Set only by the id constructor, CopyFrom or Deserialize, so the parameterless
        /// constructor leaves it at 0.
        /// </summary>
        public int ID { get; private set; }

        public int PageIndex { get; set; }

        public ContextMenuItem Parent { get; set; }

        public ContextMenu SubMenu { get; set; }

        /// <summary>
        /// Raises the event only when no submenu is held and someone has subscribed, passing
        /// PageIndex. Whatever the handler puts in e.Menu is kept, so a null answer lets the next
        /// call ask again.
        /// </summary>
        public ContextMenu GetSubMenu()
        {
            if (this.SubMenu == null && OpenMenuEvent != null)
            {
                OpenMenuEventArgs e = new OpenMenuEventArgs();
                e.SubMenuPageIndex = PageIndex;
                OpenMenuEvent(this, e);
                this.SubMenu = e.Menu;
            }

            return SubMenu;
        }

        /// <summary>
        /// True only for a submenu with at least one item, so an empty submenu gets no arrow in
        /// ContextMenu.CreateBitmap.
        /// </summary>
        public bool HasSubMenu
        {
            get
            {
                if (SubMenu == null)
                {
                    return false;
                }

                if (SubMenu.MenuItems == null)
                {
                    return false;
                }

                return SubMenu.MenuItems.Count > 0;
            }
        }

        public void ItemClicked(int pixelSpaceID, Point absPoint)
        {
            if (MenuItemClicked != null)
            {
                MenuItemClicked(this, new MenuItemClickedEventArgs() { ID = this.ID, PixelSpaceID = pixelSpaceID, AbsPoint = absPoint });
            }
        }

        /// <summary>
        /// ContextMenu.AddMenuItem replaces this starting height of 50 with the measured text
        /// height.
        /// </summary>
        public ContextMenuItem()
        {
            Hoover = false;
            Enabled = true;
            Height = 50;
        }

        public ContextMenuItem(int id)
            :this()
        {
            ID = id;
        }


        /// <summary>
        /// Copies the values and builds new Parent and SubMenu objects from the source's. When the
        /// source has none, this item keeps its current Parent or SubMenu. Event subscribers are
        /// not copied.
        /// </summary>
        public void CopyFrom(ContextMenuItem copyFrom)
        {
            this.ID = copyFrom.ID;
            this.Height = copyFrom.Height;
            this.Hoover = copyFrom.Hoover;
            this.Enabled = copyFrom.Enabled;
            this.Name = copyFrom.Name;
            this.PageIndex = copyFrom.PageIndex;

            if (copyFrom.Parent != null)
            {
                this.Parent = new ContextMenuItem();
                this.Parent.CopyFrom(copyFrom.Parent);
            }

            if (copyFrom.SubMenu != null)
            {
                this.SubMenu = new ContextMenu();
                this.SubMenu.CopyFrom(copyFrom.SubMenu);
            }
        }

        /// <summary>
        /// Parent and PageIndex are not compared, but Hoover is, so the same entry compares unequal
        /// when only its highlight differs.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as ContextMenuItem;

            if (other == null) return false;
            if (this.ID != other.ID) return false;
            if (this.Height != other.Height) return false;
            if (this.Hoover != other.Hoover) return false;
            if (this.Enabled != other.Enabled) return false;
            if (this.HasSubMenu != other.HasSubMenu) return false;
            if (this.Name != other.Name) return false;

            if (this.SubMenu == null)
            {
                if (other.SubMenu != null) return false;
            }
            else
            {
                if (other.SubMenu == null) return false;
                if (!this.SubMenu.Equals(other.SubMenu)) return false;
            }
           

            return true;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Writes an int ID, a string Name, a float Height, an int PageIndex and one flag byte,
        /// then a presence byte followed by Parent, then a presence byte followed by SubMenu.
        /// </summary>
        public virtual void Serialize(byte[] buffer, ref int startIndex)
        {
            buffer.WriteInt(ref startIndex, this.ID);
            buffer.WriteString(ref startIndex, this.Name);
            buffer.WriteFloat(ref startIndex, this.Height);
            buffer.WriteInt(ref startIndex, this.PageIndex);

            byte tmp = 0;
            // Bit 0 holds Hoover and bit 1 holds Enabled, so a hovered, enabled item writes 3.
            if (this.Hoover) tmp |= (1 << 0);
            if (this.Enabled) tmp |= (1 << 1);

            buffer[startIndex++] = tmp;

            if (this.Parent != null)
            {
                buffer[startIndex++] = 1;
                this.Parent.Serialize(buffer, ref startIndex);
            }
            else
            {
                buffer[startIndex++] = 0;
            }
                
            if (this.SubMenu != null)
            {
                buffer[startIndex++] = 1;
                this.SubMenu.Serialize(buffer, ref startIndex);
            }
            else
            {
                buffer[startIndex++] = 0;
            }
        }

        public virtual void Deserialize(byte[] buffer, ref int startIndex)
        {
            this.ID = buffer.ReadInt(ref startIndex);
            this.Name = buffer.ReadString(ref startIndex);
            this.Height = buffer.ReadFloat(ref startIndex);
            this.PageIndex = buffer.ReadInt(ref startIndex);

            byte tmp = buffer[startIndex++];
            this.Hoover = (tmp & (1 << 0)) > 0;
            this.Enabled = (tmp & (1 << 1)) > 0;

            // Parent and SubMenu are cleared first so that an absent marker leaves them null; only
            // a marker of exactly 1 reads a nested object.
            this.Parent = null;
            if (buffer[startIndex++] == 1)
            {
                if (this.Parent == null)
                {
                    this.Parent = new ContextMenuItem();
                }

                this.Parent.Deserialize(buffer, ref startIndex);
            }

            this.SubMenu = null;
            if (buffer[startIndex++] == 1)
            {
                if (this.SubMenu == null)
                {
                    this.SubMenu = new ContextMenu();
                }

                this.SubMenu.Deserialize(buffer, ref startIndex);
            }
        }


    }
}
