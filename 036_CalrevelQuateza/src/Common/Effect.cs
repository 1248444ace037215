namespace Calrevel.Quateza.Common
{
    /// <summary>
    /// An effect on a Quateza layer: the key frames a layer runs through (see ValreTro.Common.Effect).
    /// </summary>
    public class Effect : ValreTro.Common.Effect
    {
        public Effect()
        {
        }

        public Effect(int id) : base(id)
        {
        }
    }
}
