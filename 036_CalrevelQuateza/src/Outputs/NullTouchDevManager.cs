/*
 * Stands in for a touch device manager when there is no touch hardware: it reports zero devices
 * and always ready, and association completes at once with true.
 */
using System.Threading.Tasks;

namespace Calrevel.Quateza.Outputs
{
    public class NullTouchDevManager : ITouchDevManager
    {
        public event System.EventHandler TouchAssociationChanged;

        public int NumberOfTouchDevices { get { return 0; } }
        public bool IsTouchReady { get { return true; } }

        public FirstTouchScreenAssociatedOptions FirstTouchScreenAssociated { get; set; }

        public Task<bool> AssociateToMonitorsAsync()
        {
            return Task.FromResult(true);
        }
    }
}
