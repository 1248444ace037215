/*
 * Drives an update from whichever IPackageSource it is given. The availability check passes
 * straight through to the source. UpdateSoftware saves the package to the configured folder and
 * announces the outcome on the fanout exchange, with the error resource name or null on success.
 * It restarts the application only after a successful save. Run the check first, since
 * UsbPackageSource copies only the file its check picked.
 */
using ConejoCore;
using ConejoCore.Args;
using Calrevel.Messaging.IxrinixExchange;
using Calrevel.Messaging.IxrinixExchange.Message;
using Calrevel.Messaging.Fanout;
using Calrevel.Messaging.WhiteBoardExchange;
using Calrevel.Quateza.Remoting.SoftwareUpdater.PackageSource;

namespace Calrevel.Quateza.Remoting.SoftwareUpdater
{
    public class PackageSourceSoftwareUpdater : ISoftwareUpdater
    {
        private readonly string _zipFolderSaveLocation;
        private readonly IPackageSource _packageSource;
        private readonly IAppExiter _appExiter;
        private readonly IExchangeSender<IIxrinixFanoutExchangeSendingMessage> _ixrinixFanoutSender;

        public PackageSourceSoftwareUpdater(string zipFolderSaveLocation, IPackageSource packageSource, IAppExiter appExiter, IExchangeSender<IIxrinixFanoutExchangeSendingMessage> ixrinixFanoutSender)
        {
            _zipFolderSaveLocation = zipFolderSaveLocation;
            _packageSource = packageSource;
            _appExiter = appExiter;
            _ixrinixFanoutSender = ixrinixFanoutSender;
        }

        public IsSoftwareUpdateAvaliableArgs IsSoftwareUpdateAvailable()
        {
            return _packageSource.IsUpdatedPackageAvaliable();
        }

        public void UpdateSoftware()
        {
            string errorResourceMessage = _packageSource.SaveUpdatedPackage(_zipFolderSaveLocation);
            // The result message goes out before any restart, so listeners hear the outcome on
            // both success and failure.
            _ixrinixFanoutSender.SendMessage(new UpdateFinishedIxrinixExchangeMessage(errorResourceMessage));
            if (errorResourceMessage == null)
                _appExiter.RestartThisApplication();
        }
    }
}
