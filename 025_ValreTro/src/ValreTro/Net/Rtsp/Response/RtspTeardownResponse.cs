/*
 * Models the reply to a TEARDOWN request. It adds no headers, so Generate yields only the status
 * line, CSeq, optional challenge and Date written by the base response.
 */
using System;
using System.Text;

namespace ValreTro.Net.Rtsp.Response
{
    public class RtspTeardownResponse : RtspResponse
    {
       

        public override RtspAction Action
        {
            get { return RtspAction.TEARDOWN; }
        }

        #region Generate

        public override string Generate()
        {

            // create the request string using the base class
            StringBuilder response = new StringBuilder(base.Generate());

            // all done
            return response.ToString();
        }

        #endregion

    }
}
