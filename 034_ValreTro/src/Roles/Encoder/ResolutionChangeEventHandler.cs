using System;
using ValreTro.Roles.Encoder.EventArguments;

namespace ValreTro.Roles.Encoder
{
    /// <summary>
    /// Event handler used when the resolution of the video source 
    /// will change.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    public delegate void ResolutionChangeEventHandler(Object sender, ResolutionChangeEventArgs e);
}
