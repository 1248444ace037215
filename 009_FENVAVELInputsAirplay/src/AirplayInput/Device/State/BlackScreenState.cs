/*
 * Behaves as MirroringState until mirroring data arrives, then moves back to MirroringState and
 * reissues the last command.
 */
namespace FENVAVEL.Inputs.Airplay.AirplayInput.Device.State
{
    public class BlackScreenState : MirroringState
    {
        public override void OnMirroringData(MirrorData mirrorData)
        {
            Context.MoveToStateAndReissueLastCommand<MirroringState>();
        }
    }
}
