/*
 * Holds two boolean options as a data-contract object that can be serialized and bound to a view.
 * Both setters raise PropertyChanged only when the value actually changes. The copy constructor
 * and CopyFrom assign through those setters, so copying onto an existing instance notifies
 * listeners once for each option that differs.
 */
using System.Runtime.Serialization;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Fix.Jalvera.Quateza
{
    #region Configuration

    [DataContract]
    public class QuatezaConfigurationInfo : INotifyPropertyChanged
    {
        private bool showInputsUponConnection;
        /// <summary>
        /// When true, automatically begin showing inputs when we connect to an Quateza.
        /// </summary>
        [DataMember]
        public bool ShowInputsUponConnection
        {
            get { return showInputsUponConnection; }
            set
            {
                // The equality guard means assigning the current value raises no event, which
                // keeps bound views from refreshing needlessly.
                if (showInputsUponConnection != value)
                {
                    showInputsUponConnection = value;
                    OnPropertyChanged();
                }
            }
        }

        private bool displayLayerNumbersOnWeb;
        [DataMember]
        public bool DisplayLayerNumbersOnWeb
        {
            get { return displayLayerNumbersOnWeb; }
            set
            {
                if (displayLayerNumbersOnWeb != value)
                {
                    displayLayerNumbersOnWeb = value;
                    OnPropertyChanged();
                }
            }
        }

        public QuatezaConfigurationInfo() { }
        public QuatezaConfigurationInfo(QuatezaConfigurationInfo copyFrom)
        {
            // A freshly built instance has no subscribers yet, so the notifications raised while
            // copying reach no handler.
            this.CopyFrom(copyFrom);
        }

        /// <summary>
        /// Reads copyFrom directly, so a null argument throws NullReferenceException before any
        /// property is set.
        /// </summary>
        public void CopyFrom(QuatezaConfigurationInfo copyFrom)
        {
            this.ShowInputsUponConnection = copyFrom.ShowInputsUponConnection;
            this.DisplayLayerNumbersOnWeb = copyFrom.DisplayLayerNumbersOnWeb;
        }

        #region INotifyPropertyChanged implementation
        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // The event field is null while nothing is subscribed, so it must be checked before
            // invoking.
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion INotifyPropertyChanged implementation

    }
    #endregion Configuration

}
