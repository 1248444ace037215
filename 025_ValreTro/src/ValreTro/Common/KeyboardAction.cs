/*
 * One keyboard event on top of the modifier state it inherits: which key changed and whether it
 * went down or up, each raising a property change only when it changes. KeyboardState.UpdateFrom
 * reads these two values to update the modifier flags.
 */
using System.Windows.Input;
using System.Runtime.Serialization;

namespace ValreTro.Common
{
    [DataContract]
    public class KeyboardAction : KeyboardState
    {
        private Key key;
        private bool isKeyDown;

        [DataMember]
        public Key Key
        {
            get { return key; }
            set
            {
                if (key != value)
                {
                    key = value;
                    OnPropertyChanged("Key");
                }
            }
        }

        [DataMember]
        public bool IsKeyDown
        {
            get { return isKeyDown; }
            set
            {
                if (isKeyDown != value)
                {
                    isKeyDown = value;
                    OnPropertyChanged("IsKeyDown");
                }
            }
        }

    }
}
