/*
 * Gives the UInt16 port that IServer.Start takes its own type.
 */
using System;
using Kleinware.LikeType;
namespace FENVAVEL.Inputs.Airplay
{
    public class AirplayPort : LikeType<AirplayPort, UInt16>
    {
        public AirplayPort(UInt16 value)
            : base(value)
        { }
    }
}
