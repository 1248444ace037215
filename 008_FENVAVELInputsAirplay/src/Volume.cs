using Kleinware.LikeType;

namespace FENVAVEL.Inputs.Airplay
{
    /// <summary>
    /// The volume to be applied
    /// </summary>
    public class Volume : LikeType<Volume, float>
    {
        /// <summary>
        /// Float wrapper for the level to apply; range is not checked here.
        /// </summary>
        public Volume(float value) 
            : base(value)
        { }
    }
}
