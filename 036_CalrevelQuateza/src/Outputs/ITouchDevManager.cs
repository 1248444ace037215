/*
 * Tracks touch devices and their association to monitors. It gives the device count and readiness,
 * and which output the first touch screen maps to. It runs the association asynchronously and
 * reports changes through TouchAssociationChanged.
 */
using System.Threading.Tasks;
using System;

    namespace Calrevel.Quateza.Outputs
    {
        /// <summary>
        /// The only member is set to 1, so default(MonitorArrangementOptions) is 0 and matches no
        /// named member.
        /// </summary>
        public enum MonitorArrangementOptions
        {
            // 1 = Ascending Addr
            AscendingAddress = 1

        }

        public interface ITouchDevManager
        {
            event EventHandler TouchAssociationChanged;
            int NumberOfTouchDevices { get; }
            bool IsTouchReady { get; }
            FirstTouchScreenAssociatedOptions FirstTouchScreenAssociated { get; set; }
            Task<bool> AssociateToMonitorsAsync();
        }
    }
