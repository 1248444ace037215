using System;

namespace FENVAVEL.Meeting.MembershipState
{
    public interface IRemoteGuestFactory
    {
        /// <summary>
        /// Async; the callback reports the result and, for Made, the guest to release later.
        /// </summary>
        void Make(IMeetingMember input, Action<RemoteGuestFactoryResult, IRemoteGuest> callback);
        void Remake(IMeetingMember input, Action<RemoteGuestFactoryResult, IRemoteGuest> result);
        void Release(IRemoteGuest item);
    }

    /// <summary>
    /// Outcome reported by the factory callback; a guest is only usable with Made.
    /// </summary>
    public enum RemoteGuestFactoryResult
    {
        MakeFailed,
        Made,
        IncompatibleVersion,
        MakeError
    }
}
