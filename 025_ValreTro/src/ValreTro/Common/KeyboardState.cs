/*
 * Tracks which modifier keys are held as a ModifierKeys flag set, updated one KeyboardAction at a
 * time; only Control, Shift, Alt and Windows keys change it.
 */
using System.Windows.Input;
using System.Runtime.Serialization;
using Calrevel;

namespace ValreTro.Common
{
    [DataContract]
    public class KeyboardState : PropertyChangedBase
    {
        private ModifierKeys currentKeyModifiers;

        [DataMember]
        public ModifierKeys CurrentKeyModifiers
        {
            get { return currentKeyModifiers; }
            set 
            {
                if (currentKeyModifiers != value)
                {
                    currentKeyModifiers = value;
                    OnPropertyChanged("CurrentKeyModifiers");
                }
            }
        }

        /// <summary>
        /// Left and right variants map to one flag, so releasing either side clears it even if the
        /// other side is still held; any other key leaves the flags unchanged. A null action throws
        /// NullReferenceException.
        /// </summary>
        public void UpdateFrom(KeyboardAction action)
        {
            Key key = action.Key;

            if (key == Key.LeftCtrl || key == Key.RightCtrl)
                SetModifierKey(ModifierKeys.Control, action.IsKeyDown);
            else if (key == Key.LeftShift || key == Key.RightShift)
                SetModifierKey(ModifierKeys.Shift, action.IsKeyDown);
            else if (key == Key.LeftAlt || key == Key.RightAlt)
                SetModifierKey(ModifierKeys.Alt, action.IsKeyDown);
            else if (key == Key.LWin || key == Key.RWin)
                SetModifierKey(ModifierKeys.Windows, action.IsKeyDown);            
        }

        private void SetModifierKey(ModifierKeys key, bool isPressed)
        {
            // Sets or clears just one bit through the property, raising one change notification;
            // e.g. Control|Shift with Shift released becomes Control.
            if (isPressed)
            {
                CurrentKeyModifiers |= key;
            }
            else
            {
                CurrentKeyModifiers &= ~key;
            }            
        }

    }
}
