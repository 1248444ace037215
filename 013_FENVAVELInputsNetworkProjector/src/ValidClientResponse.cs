using System.IO;

namespace FENVAVEL.Inputs.NetworkProjector
{
    /// <summary>
    /// Accepts only one form: error code 7, state 2 and an empty blob. Anything else yields null.
    /// </summary>
    public class ValidClientResponse
    {
        private uint errorCode;
        private uint stateTransition;
        private ushort blobType;
        private ushort blobLength;

        public uint ErrorCode { get { return this.errorCode; } }
        public uint StateTransition { get { return this.stateTransition; } }
        public ushort BlobType { get { return this.blobType; } }
        public ushort BlobLength { get { return this.blobLength; } }

        /// <summary>
        /// Read Valid Client pdu
        /// </summary>
        /// <param name="validClientResponse"></param>
        /// <returns></returns>
        public static ValidClientResponse FromByteArray(byte[] validClientResponse)
        {
            MemoryStream ms = new MemoryStream(validClientResponse);
            ValidClientResponse vcr = new ValidClientResponse();

            vcr.errorCode = LittleEndian.ReadUInt32(ms);

            //If we dont have Valid Client (7) we can return null
            if (vcr.errorCode != 7)
                return null;

            vcr.stateTransition = LittleEndian.ReadUInt32(ms);

            //If the state is not ST_NEW_LICENSE (2), we return null 
            if (vcr.stateTransition != 2)
                return null;

            // The blob type is stored but not checked; only the zero length is required.
            vcr.blobType = LittleEndian.ReadUInt16(ms);
            vcr.blobLength = LittleEndian.ReadUInt16(ms);

            //if the blobLength is not 0, we cannot success
            if (vcr.blobLength != 0)
                return null;

            return vcr;
        }
    }
}
