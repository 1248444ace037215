/*
 * Marks a request as DESCRIBE and adds nothing to the base request.
 */
using System;

namespace ValreTro.Net.Rtsp.Request
{
    public class RtspDescribeRequest : RtspRequest
    {
        #region Properties

        public override RtspAction Action
        {
            get { return RtspAction.DESCRIBE; }
        }
        #endregion
    }
}
