/*
 * An empty subclass of MeetingViewingInfo that lets one info object serve as both IViewingInfo and
 * IPresentingInfo; it declares no members of its own, so all its values are inherited.
 */
namespace Calrevel.Quateza.Meeting.ViewingInfo
{
    #region Using Directives


    using FENVAVEL.Meeting;

    using Fix.Jalvera.Quateza.Common;
    using Fix.Jalvera.Quateza.Common.Meetings;

    using Calrevel.Quateza.Common;
    using Calrevel.Quateza.Outputs;

    #endregion

    #region Using Directives

    using FENVAVEL.Logging;

    #endregion

    #region Using Directives

    using Fix.RemoteSite;

    #endregion

    public class RabbitViewingAndPresentingInfo : MeetingViewingInfo, IViewingInfo, IPresentingInfo
    {
        public RabbitViewingAndPresentingInfo()
        {
        }
    }
}
