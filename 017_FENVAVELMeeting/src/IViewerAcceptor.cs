/*
 * Raises an event with the remote viewer's details when a viewer connects.
 */
using System;

namespace FENVAVEL.Meeting
{
    public interface IViewerAcceptor
    {
        event Action<IRemoteViewerInfo> ViewerConnected;
    }
}
