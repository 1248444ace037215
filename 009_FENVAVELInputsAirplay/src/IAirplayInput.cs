/*
 * An input combining the RGB, H264 and forced-disconnect input contracts, tied to one connection.
 */
using System;
using FENVAVEL.Inputs;

namespace FENVAVEL.Inputs.Airplay
{
    public interface IAirplayInput : IRgbInput, IInput, IH264Input, ISupportForcedDisconnect
    {
        event Action<IAirplayInput> Disconnected;

        bool IsUsingConnection(IConnection connection);
    }
}
