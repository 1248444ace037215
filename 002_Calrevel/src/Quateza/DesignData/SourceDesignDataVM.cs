using System;
using System.Collections.ObjectModel;

namespace Calrevel.Quateza.DesignData
{
    public class SourceDesignDataVM
    {
        /// <summary>
        /// Assigned once in the constructor; Add and Remove on the collection notify bound lists,
        /// but replacing the whole collection does not.
        /// </summary>
        public ObservableCollection<SourceMockData> Sources { get; set; }

        /// <summary>
        /// Builds five sample input sources with LayerIndex 1 to 5 in insertion order, so each
        /// index is the entry's position plus one. Every source is visible, connected and allows
        /// forced disconnect.
        /// </summary>
        public SourceDesignDataVM()
        {
            Sources = new ObservableCollection<SourceMockData>();

            // An Airplay source with audio supported and switched on.
            Sources.Add(new SourceMockData()
                {
                    Name = "Alex's iPad",
                    LayerIndex = 1,
                    InputType = QuatezaMockInputType.Airplay,
                    InputID = Guid.NewGuid(),
                    IsAudioEnabled = true,
                    SupportsAudio = true,
                    IsVisible = true,
                    IsConnected = true,
                    SupportsForcedDisconnect = true
                });

            // A screen-projector source with no audio support, so IsAudioEnabled is kept false to
            // match.
            Sources.Add(new SourceMockData()
            {   
                Name = "Sam's Laptop",
                LayerIndex = 2,
                InputType = QuatezaMockInputType.ScreenProjector,
                InputID = Guid.NewGuid(),
                IsAudioEnabled = false,
                SupportsAudio = false,
                IsVisible= true,
                IsConnected = true,
                SupportsForcedDisconnect = true
            });


            Sources.Add(new SourceMockData()
            {
                Name = "Pat's iPhone",
                LayerIndex=3,
                InputType = QuatezaMockInputType.Airplay,
                InputID = Guid.NewGuid(),
                IsAudioEnabled = true,
                SupportsAudio = true,
                IsVisible = true,
                IsConnected = true,
                SupportsForcedDisconnect = true
            });

            // Supports audio but has it switched off, the one sample where SupportsAudio and
            // IsAudioEnabled differ.
            Sources.Add(new SourceMockData()
            {
                Name = "PC",
                LayerIndex = 4,
                InputType = QuatezaMockInputType.NetworkProjector,
                InputID = Guid.NewGuid(),
                IsAudioEnabled = false,
                SupportsAudio = true,
                IsVisible = true,
                IsConnected = true,
                SupportsForcedDisconnect = true
            });

            // InputID comes from Guid.NewGuid, so every source gets a fresh ID on each
            // construction.
            Sources.Add(new SourceMockData()
            {
                Name = "Laptop",
                LayerIndex = 5,
                InputType = QuatezaMockInputType.ScreenProjector,
                InputID = Guid.NewGuid(),
                IsAudioEnabled = false,
                SupportsAudio = false,
                IsVisible = true,
                IsConnected = true,
                SupportsForcedDisconnect = true
            });

        }
    }

    /// <summary>
    /// Every setter compares before assigning but raises no notification, and the class does not
    /// implement INotifyPropertyChanged, so a changed value shows only when the binding re-reads
    /// it.
    /// </summary>
    public class SourceMockData
    {
        private Guid inputID;
        private QuatezaMockInputType inputType;
        private string name;
        private bool isConnected;
        private int layerIndex;
        private bool isVisible;
        private bool isAudioEnabled;
        private bool supportsForcedDisconnect;
        private bool supportsAudio;

        public Guid InputID
        {
            get { return inputID; }
            set
            {
                if (inputID != value)
                {
                    inputID = value;
                }
            }
        }


        public QuatezaMockInputType InputType
        {
            get { return inputType; }
            set
            {
                if (inputType != value)
                {
                    inputType = value;
                }
            }
        }

        /// <summary>
        /// String != compares by value, so setting an equal string is a no-op; null is accepted.
        /// </summary>
        public string Name
        {
            get { return name; }
            set
            {
                if (name != value)
                {
                    name = value;                    
                }
            }
        }

        public bool IsConnected
        {
            get { return isConnected; }
            set
            {
                if (isConnected != value)
                {
                    isConnected = value;
                }
            }
        }

        /// <summary>
        /// Carries the source's stacking position; the constructor above fills it with 1 to 5.
        /// </summary>
        public int LayerIndex
        {
            get { return layerIndex; }
            set
            {
                if (layerIndex != value)
                {
                    layerIndex = value;
                }
            }
        }

        public bool IsVisible
        {
            get { return isVisible; }
            set
            {
                if (isVisible != value)
                {
                    isVisible = value;
                }
            }
        }


        public bool IsAudioEnabled
        {
            get { return isAudioEnabled; }
            set
            {
                if (isAudioEnabled != value)
                {                    
                    isAudioEnabled = value;                    
                }
            }
        }

        public bool SupportsForcedDisconnect
        {
            get { return supportsForcedDisconnect; }
            set
            {
                if (supportsForcedDisconnect != value)
                {
                    supportsForcedDisconnect = value;
                }
            }
        }

        /// <summary>
        /// Tells whether audio is possible at all, while IsAudioEnabled tells whether it is on;
        /// nothing here keeps the two consistent.
        /// </summary>
        public bool SupportsAudio
        {
            get { return supportsAudio; }
            set
            {
                if (supportsAudio != value)
                {
                    supportsAudio = value;                    
                }
            }
        }       

        /// <summary>
        /// Lets controls without an item template show the source's Name; this returns null if Name
        /// was never set.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
    }
}
