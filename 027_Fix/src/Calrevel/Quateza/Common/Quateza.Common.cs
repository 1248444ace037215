/*
 * Declares two enums that tag a response: one gives its severity, and the other names the outcome
 * of a join, host push or pull, remote-server or license request.
 */
namespace Calrevel.Quateza.Common
{
    public enum ResponseMessageType
    {
        Good,
        Warning,
        Bad,
        Info
    }

    public enum ResponseMessage
    {
        JoinRequestCancelled,
        JoinRequestDeclined,
        HostPushRequestDeclined,
        HostPullRequestDeclined,
        RemoteServerRejectedRequest,
        RemoteServerNotFound,
        RemoteServerAlreadyMeeting,
        HostPullResponseError,
        InvalidLicense,
        LicenseRestrictsMultiSite
    }
}
