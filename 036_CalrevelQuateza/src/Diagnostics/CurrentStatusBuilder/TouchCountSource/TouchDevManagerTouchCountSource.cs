using Calrevel.Quateza.Outputs;

namespace Calrevel.Quateza.Diagnostics.CurrentStatusBuilder.TouchCountSource
{
    public class TouchDevManagerTouchCountSource : ITouchCountSource
    {
        private readonly ITouchDevManager _touchDevManager;

        public TouchDevManagerTouchCountSource(ITouchDevManager touchDevManager)
        {
            _touchDevManager = touchDevManager;
        }

        public int GetNumberOfTouchDevices()
        {
            return _touchDevManager.NumberOfTouchDevices;
        }
    }
}
