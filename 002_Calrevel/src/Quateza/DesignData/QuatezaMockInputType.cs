namespace Calrevel.Quateza.DesignData
{
    /// <summary>
    /// Design-time stand-in for QuatezaInputType, with the kinds the sample sources use.
    /// </summary>
    public enum QuatezaMockInputType
    {
        NetworkProjector,
        Airplay,
        ScreenProjector
    }
}
