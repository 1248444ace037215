/*
 * Holds the serializable cursor state of a pointer: its coordinate space, position, five button
 * flags, a layer cursor position and an optional context menu. Each setter raises a property
 * change only when the value actually changes. CopyFrom mirrors another state, while the two
 * UpdateFrom overloads apply an incoming action; the action overload moves the position first and
 * then copies its button flags. The position overload converts an incoming point between absolute
 * (pixel) and relative (-1..1) space when the incoming space differs from this state's, then
 * either sets or offsets the position and can clamp it to the allowed range.
 */
using System;
using System.Linq;
using System.Windows;
using System.Xml.Serialization;
using System.Runtime.Serialization;

using ValreTro.Roles.Decoder;
using Calrevel;

namespace ValreTro.Common
{
    [DataContract]
    public class CursorState : PropertyChangedBase
    {
        /// <summary>
        /// New states start in absolute space at (0,0); CoordinateSpace decides how UpdateFrom
        /// interprets the incoming point and how it clamps Position.
        /// </summary>
        private CoordinateSpace coordinateSpace = CoordinateSpace.AbsoluteCoordinate;
        private Point position = new Point();
        private bool leftButtonDown = false;
        private bool middleButtonDown = false;
        private bool rightButtonDown = false;
        private bool button4Down = false;
        private bool button5Down = false;
        private LayerCursorPosition cursorPointer;
        /// <summary>
        /// Null until a menu is assigned or copied in; CopyFrom fills this instance in place rather
        /// than replacing it.
        /// </summary>
        private ContextMenu menu = null;

        [DataMember]
        public CoordinateSpace CoordinateSpace 
        {
            get { return coordinateSpace; }
            set 
            {
                if (coordinateSpace != value)
                {
                    coordinateSpace = value;
                    OnPropertyChanged("CoordinateSpace");
                }
            }
        }

        [DataMember]
        public Point Position 
        {
            get { return position; }
            set 
            {
                if (position != value)
                {
                    position = value;
                    OnPropertyChanged("Position");
                }
            }
        }

        [DataMember]
        public bool LeftButtonDown
        {
            get { return leftButtonDown; }
            set 
            {
                if (leftButtonDown != value)
                {
                    leftButtonDown = value;
                    OnPropertyChanged("LeftButtonDown");
                }
            }
        }
        [DataMember]
        public bool MiddleButtonDown
        {
            get { return middleButtonDown; }
            set 
            {
                if (middleButtonDown != value)
                {
                    middleButtonDown = value;
                    OnPropertyChanged("MiddleButtonDown");
                }
            }
        }
        [DataMember]
        public bool RightButtonDown
        {
            get { return rightButtonDown; }
            set 
            {
                if (rightButtonDown != value)
                {
                    rightButtonDown = value;
                    OnPropertyChanged("RightButtonDown");
                }
            }
        }
        [DataMember]
        public bool Button4Down
        {
            get { return button4Down; }
            set 
            {
                if (button4Down != value)
                {
                    button4Down = value;
                    OnPropertyChanged("Button4Down");
                }
            }
        }
        [DataMember]
        public bool Button5Down
        {
            get { return button5Down; }
            set 
            {
                if (button5Down != value)
                {
                    button5Down = value;
                    OnPropertyChanged("Button5Down");
                }
            }
        }

        [DataMember]
        public LayerCursorPosition CursorPointer
        {
            get { return cursorPointer; }
            set
            {
                if (cursorPointer != value)
                {
                    cursorPointer = value;
                    OnPropertyChanged("CursorPointer");
                }
            }
        }

        [DataMember]
        public ContextMenu Menu
        {
            get { return menu; }
            set
            {
                // Casting to object forces a reference comparison, so assigning a different
                // ContextMenu instance always raises a change, whatever equality rules ContextMenu
                // itself may define.
                if ((object)menu != (object)value)
                {
                    menu = value;
                    OnPropertyChanged("Menu");
                }
            }
        }

        public CursorState() { }
        public CursorState(CursorState copyFrom) { CopyFrom(copyFrom); }

        public virtual void CopyFrom(CursorState copyFrom)
        {
            // A null source leaves every property unchanged.
            if (copyFrom == null) return;

            CoordinateSpace = copyFrom.CoordinateSpace;
            Position = copyFrom.Position;
            LeftButtonDown = copyFrom.LeftButtonDown;
            MiddleButtonDown = copyFrom.MiddleButtonDown;
            RightButtonDown = copyFrom.RightButtonDown;
            Button4Down = copyFrom.Button4Down;
            Button5Down = copyFrom.Button5Down;
            // The layer cursor position is assigned directly, unlike the menu below.
            CursorPointer = copyFrom.CursorPointer;
            // The menu is copied into this state's own ContextMenu, which is created if missing,
            // so this state keeps its own instance; a null source menu leaves the current one in
            // place.
            if (copyFrom.Menu != null)
            {
                if (Menu == null)
                    Menu = new ContextMenu();

                Menu.CopyFrom(copyFrom.Menu);
            }
        }

        public void UpdateFrom(CursorAction action, Size absoluteSize, bool enforceBounds)
        {
            // A null action is ignored entirely, button flags included.
            if (action == null) return;

            // The position is converted and applied before the button flags, so listeners see the
            // move notification ahead of any button change.
            UpdateFrom(action.CoordinateSpace, action.PositionType, action.Position,
                       absoluteSize, enforceBounds);
            
            LeftButtonDown = action.LeftButtonDown;
            MiddleButtonDown = action.MiddleButtonDown;
            RightButtonDown = action.RightButtonDown;
            Button4Down = action.Button4Down;
            Button5Down = action.Button5Down;
        }

        public void UpdateFrom(CoordinateSpace coordinateSpace, MousePositionType positionType,
                               Point position, Size absoluteSize, bool enforceBounds)
        {
            // x and y start in the incoming space and are rewritten below into this state's space.
            var x = position.X;
            var y = position.Y;

            // Conversion happens only when the spaces differ; otherwise the incoming values are
            // used as given.
            if (coordinateSpace != CoordinateSpace)
            {
                if (CoordinateSpace == CoordinateSpace.AbsoluteCoordinate)
                {
                    // Relative to absolute: the value is scaled by half the size and rounded to
                    // whole pixels, e.g. width 1920 and x 0.5 give 480. Absolute points are then
                    // shifted by half the width, so 0.5 lands at 1440 and -1 at 0, while a
                    // relative move stays a 480-pixel offset.
                    x = (int)Math.Round(absoluteSize.Width * 0.5 * x);
                    y = (int)Math.Round(absoluteSize.Height * 0.5 * y);

                    if (positionType == MousePositionType.Absolute)
                    {
                        x += absoluteSize.Width / 2;
                        y += absoluteSize.Height / 2;
                    }

                }
                else if (CoordinateSpace == CoordinateSpace.RelativeCoordinate)
                {
                    // Absolute to relative: maps pixels onto -1..1, e.g. width 1920 and x 1440
                    // give 1440*2/1920-1 = 0.5.
                    x = x * 2.0 / absoluteSize.Width - 1.0;
                    y = y * 2.0 / absoluteSize.Height - 1.0;
                }
                else
                {
                    // Reached when this state's own space is neither of the two handled values.
                    throw new NotSupportedException(string.Format(
                        "Unable to convert cursor position from {0} to {1}", coordinateSpace, CoordinateSpace));
                }
                
            }

            // An absolute position replaces the current one outright.
            if (positionType == MousePositionType.Absolute)
            {
                Position = new Point(x, y);
            }
            else if (this.CoordinateSpace == CoordinateSpace.RelativeCoordinate && coordinateSpace != this.CoordinateSpace)
            {
                // A relative move converted from pixels still carries the -1 from the mapping
                // above, so 1 is added back; e.g. a 480-pixel move at width 1920 becomes -0.5+1 =
                // 0.5.
                Position = new Point(Position.X + (x + 1.0), Position.Y + (y + 1.0));
            }
            else
            {
                // In every other case x and y are an offset already expressed in this state's
                // space.
                Position = new Point(Position.X + x, Position.Y + y);
            }

            // Clamping is applied to the final position, after any move has been added.
            if (enforceBounds)
            {
                if (CoordinateSpace == CoordinateSpace.AbsoluteCoordinate)
                {
                    // Absolute space keeps the point inside 0..width-1 and 0..height-1, so x 2000
                    // at width 1920 becomes 1919 and x -5 becomes 0.
                    if (Position.X < 0)
                        Position = new Point(0, Position.Y);
                    if (Position.Y < 0)
                        Position = new Point(Position.X, 0);
                    if (Position.X >= absoluteSize.Width)
                        Position = new Point(absoluteSize.Width - 1, Position.Y);
                    if (Position.Y >= absoluteSize.Height)
                        Position = new Point(Position.X, absoluteSize.Height - 1);
                }
                else if (CoordinateSpace == CoordinateSpace.RelativeCoordinate)
                {
                    // Relative space keeps both axes inside -1..1 inclusive, e.g. 1.3 becomes 1.0.
                    if (Position.X < -1.0)
                        Position = new Point(-1.0, Position.Y);
                    if (Position.Y < -1.0)
                        Position = new Point(Position.X, -1.0);
                    if (Position.X > 1.0)
                        Position = new Point(1.0, Position.Y);
                    if (Position.Y > 1.0)
                        Position = new Point(Position.X, 1.0);
                }
            }
        }
    }
}
