/*
 * Callback signatures for announcing an input that was added or removed.
 */
using FENVAVEL.Inputs;

namespace Calrevel.Quateza.Inputs.Video
{
    public delegate void UVIOAddedHandler(object sender, IInput inputAdded);
    public delegate void UVIORemovedHandler(object sender, IInput inputRemoved);
}
