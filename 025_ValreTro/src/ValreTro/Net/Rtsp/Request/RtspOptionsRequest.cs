/*
 * Marks a request as OPTIONS; it adds no headers of its own to the base request.
 */
using System;

namespace ValreTro.Net.Rtsp.Request
{
    public class RtspOptionsRequest : RtspRequest
    {

        #region Properties

        public override RtspAction Action
        {
            get { return RtspAction.OPTIONS; }
        }

        #endregion
    }
}
