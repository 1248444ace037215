namespace FENVAVEL.Inputs.NetworkProjector.Ixrinix
{
    /// <summary>
    /// Implemented by the host that shows the inputs: tells the projector server whether one more
    /// input can be taken, so a Connect beyond that is refused.
    /// </summary>
    public interface IHasSpareInputs
    {
        bool HasSpareInputs { get; }
    }
}
