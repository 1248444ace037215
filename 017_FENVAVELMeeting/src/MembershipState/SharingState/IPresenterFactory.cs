using System;

namespace FENVAVEL.Meeting.MembershipState.SharingState
{
    public interface IPresenterFactory
    {
        /// <summary>
        /// Async; the presenter is usable only when the result is Made, and must be given back
        /// via Release.
        /// </summary>
        void Make(IViewingInfo input, Action<PresenterFactoryResult, IPresenter> makeCallback);
        void Release(IPresenter item);
    }

    public enum PresenterFactoryResult
    {
        MakeFailed,
        Made,
        MakeError
    }
}
