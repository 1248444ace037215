namespace ValreTro.Calculation
{
    /// <summary>
    /// How an effect moves between its key frames (MotionType), how its time runs (SpeedType)
    /// and how its parameters are blended (ParamType). NONE and Linear, Ellipse and Dblfix have no
    /// curve of their own and blend linearly; LINEAR is the name the morph uses for Linear.
    /// </summary>
    public enum CalcType
    {
        NONE,
        Linear,
        LINEAR = Linear,
        Velocity,
        Exponential,
        SplineHermite,
        Ellipse,
        Dblfix
    }
}
