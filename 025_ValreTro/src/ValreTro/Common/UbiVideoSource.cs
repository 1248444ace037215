using System.Runtime.Serialization;

namespace ValreTro.Common
{
    /// <summary>
    /// A video input of the capture board, as handed to the encoder role (ID is the board input
    /// index). The encoder takes its bit rate from EncodeBitRateKbs when
    /// OverrideDefaultEncodeBitRate is set.
    /// </summary>
    [DataContract]
    public class UbiVideoSource : Source
    {
        private bool overrideDefaultEncodeBitRate;
        private int encodeBitRateKbs;

        public override SourceType Type { get { return SourceType.UbiVideo; } }

        [DataMember]
        public bool OverrideDefaultEncodeBitRate
        {
            get { return overrideDefaultEncodeBitRate; }
            set
            {
                if (overrideDefaultEncodeBitRate != value)
                {
                    overrideDefaultEncodeBitRate = value;
                    OnPropertyChanged("OverrideDefaultEncodeBitRate");
                }
            }
        }

        [DataMember]
        public int EncodeBitRateKbs
        {
            get { return encodeBitRateKbs; }
            set
            {
                if (encodeBitRateKbs != value)
                {
                    encodeBitRateKbs = value;
                    OnPropertyChanged("EncodeBitRateKbs");
                }
            }
        }

        public override void CopyFrom(Source copyFrom)
        {
            base.CopyFrom(copyFrom);

            UbiVideoSource ubiVideoSource = copyFrom as UbiVideoSource;
            if (ubiVideoSource != null)
            {
                OverrideDefaultEncodeBitRate = ubiVideoSource.OverrideDefaultEncodeBitRate;
                EncodeBitRateKbs = ubiVideoSource.EncodeBitRateKbs;
            }
        }
    }
}
