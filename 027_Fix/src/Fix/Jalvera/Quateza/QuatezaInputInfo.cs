/*
 * Describes one input as a bindable object, covering its identity, type, name, active resolution,
 * layer position, connection, visibility and audio flags, status and diagnostic lines. Each setter
 * stores its value and raises PropertyChanged with its own name, and most of them skip equal
 * values. HActive and VActive also announce "Resolution", because Resolution is computed from
 * those two fields rather than stored. InputTypeString turns the enum into display text through
 * reflection on its Description attribute. ToString gives a one-line summary for logs and
 * debugging.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Reflection;
using System.Runtime.CompilerServices;


namespace Fix.Jalvera.Quateza
{
    public class QuatezaInputInfo : INotifyPropertyChanged
    {
        public override string ToString() {
            // With Name "Cam1" and LayerIndex 2, the result is the InputType text followed by "
            // Cam1 layerIndex:2".
            return string.Format("{0} {1} layerIndex:{2}", this.InputType, this.Name, this.LayerIndex);
        }
        #region INotifyPropertyChanged impl
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // Copying the delegate to a local first means a handler removed on another thread
            // between the check and the call cannot cause a null invocation.
            var h = PropertyChanged;
            if (h != null) h(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        private static string GetDescription<T>(T source)
        {
            // Looks up the enum member field whose name equals the value's text, then reads any
            // DescriptionAttribute declared on it without searching inherited attributes.
            var att = source.GetType().GetField(source.ToString()).GetCustomAttributes(typeof(DescriptionAttribute), false) as DescriptionAttribute[];
            // If no description is declared, the plain member name is used, so undecorated enum
            // values still display as text.
            if (att == null || att.Length == 0) return source.ToString();
            return att[0].Description;
        }

        private CurrentInputStatus _status;
        public CurrentInputStatus Status {
            get { return _status; }
            set
            {
                // Returning early on an equal value suppresses the event, as the other setters do.
                if (_status == value) return;
                _status = value;
                OnPropertyChanged();
            }
        }


        private string[] _diagInfo;
        public string[] DiagInfo {
            get { return _diagInfo; }
            set {
                // Unlike the other setters, there is no equality check, so assigning the same
                // array again still notifies. Changing elements inside the existing array raises
                // nothing.
                _diagInfo = value;
                OnPropertyChanged("DiagInfo");
            }
        }

        private Guid inputID;
        public Guid InputID
        {
            get { return inputID; }
            set
            {
                if (inputID != value)
                {
                    inputID = value;
                    OnPropertyChanged();
                }
            }
        }

        private QuatezaInputType inputType;

        public QuatezaInputType InputType
        {
            get { return inputType; }
            set
            {
                if (inputType != value)
                {
                    inputType = value;
                    OnPropertyChanged();
                }
            }
        }
        public string InputTypeString
        {
            get
            {
                // Computed on each read and not stored, so it has no change notification of its
                // own.
                return GetDescription(inputType);
            }
        }

        private string name;

        public string Name
        {
            get { return name; }
            set
            {
                if (name != value)
                {
                    name = value;
                    OnPropertyChanged();
                }
            }
        }

        private int hActive;

        public int HActive
        {
            get { return hActive; }
            set
            {
                if (hActive != value)
                {
                    hActive = value;
                    OnPropertyChanged();
                    // Resolution has no backing field, so its listeners learn of a width change
                    // only through this extra notification.
                    OnPropertyChanged("Resolution");
                }
            }
        }

        private int vActive;

        public int VActive
        {
            get { return vActive; }
            set
            {
                if (vActive != value)
                {
                    vActive = value;
                    OnPropertyChanged();
                    OnPropertyChanged("Resolution");
                }
            }
        }

        public Size Resolution
        {
            // Builds a new Size from the two backing fields each time it is read.
            get { return new Size(hActive, vActive); }
            set
            {
                // Setting 1920x1080 over 0x0 raises HActive, Resolution, VActive and Resolution in
                // that order. A handler for the first Resolution event reads 1920x0.
                this.HActive = value.Width;
                this.VActive = value.Height;
            }
        }


        private bool isConnected;

        public bool IsConnected
        {
            get { return isConnected; }
            set
            {
                if (isConnected != value)
                {
                    isConnected = value;
                    OnPropertyChanged();
                }
            }
        }

        private int layerIndex;

        public int LayerIndex
        {
            get { return layerIndex; }
            set
            {
                // Any int is accepted, including negative values, because no range is checked
                // here.
                if (layerIndex != value)
                {
                    layerIndex = value;
                    OnPropertyChanged();
                }
            }
        }
        private bool isVisible;

        public bool IsVisible
        {
            get { return isVisible; }
            set
            {
                if (isVisible != value)
                {
                    isVisible = value;
                    OnPropertyChanged();
                }
            }
        }

        private bool isAudioEnabled;
        public bool IsAudioEnabled
        {
            get { return isAudioEnabled; }
            set
            {
                if (isAudioEnabled != value)
                {
                    isAudioEnabled = value;
                    OnPropertyChanged();
                }
            }
        }

        private bool supportsForcedDisconnect;
        public bool SupportsForcedDisconnect
        {
            get { return supportsForcedDisconnect; }
            set
            {
                if (supportsForcedDisconnect != value)
                {
                    supportsForcedDisconnect = value;
                        OnPropertyChanged();
                }
            }
        }

        // Users shouldn't really be able to change this property, but I guess we'll allow it to raise OnPropertyChanged.
        private bool supportsAudio;
        public bool SupportsAudio {
            get { return supportsAudio; }
            set {
                // Changing this leaves IsAudioEnabled as it is, because the class does not link
                // the two flags.
                if (supportsAudio != value) {
                    supportsAudio = value;
                    OnPropertyChanged();
                }
            }
        }

    }

}
