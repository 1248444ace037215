/*
 * Builds the same kind of info object for both viewing and presenting. Each Make call assembles a
 * fresh RabbitViewingAndPresentingInfo from the current connection info, whiteboard visibility,
 * output count and primary display, along with a copy of the latest NAT settings and a password
 * fixed for the factory's lifetime. NAT settings are copied at construction and again each time
 * the config manager reports a change.
 */
namespace Calrevel.Quateza.Meeting.ViewingInfo
{
    #region Using Directives

    using System;

    using FENVAVEL.Logging;
    using FENVAVEL.Meeting;

    using Fix.Jalvera.Quateza.Common;
    using Fix.Jalvera.Quateza.Common.Meetings;

    using Calrevel.Quateza.Common;
    using Calrevel.Quateza.Outputs;

    #endregion

    public class ViewingAndPresentingInfoFactory : IFactory<IViewingInfo>, IFactory<IPresentingInfo>
    {
        private static readonly TraceQueue Log = new TraceQueue(typeof(ViewingAndPresentingInfoFactory));

        private readonly IPeerVisibleConnectionInfoFactory _connectionInfoFactory;

        private readonly IWhiteboard _whiteboard;

        private readonly IOutputManager _outputManager;

        private readonly IPrimaryDisplaySource _primaryDisplaySource;

        private readonly string _password;

        /// <summary>
        /// Replaced wholesale on each config change; MakeInfo passes on a copy of it rather than
        /// this stored instance.
        /// </summary>
        private NATInfo _currentNatInfo;

        public ViewingAndPresentingInfoFactory(
            IPeerVisibleConnectionInfoFactory connectionInfoFactory,
            IWhiteboard whiteboard,
            IConfigManager configManager,
            IOutputManager outputManager,
            IPrimaryDisplaySource primaryDisplaySource)
        {
            _connectionInfoFactory = connectionInfoFactory;
            _whiteboard = whiteboard;
            _outputManager = outputManager;
            _primaryDisplaySource = primaryDisplaySource;
            configManager.ConfigChanged += this.ConfigManagerOnConfigChanged;

            // Create a random password to be used so two meetings can't connect
            _password = Guid.NewGuid().ToString();

            // Taken at construction so Make has NAT settings before any config change is reported.
            _currentNatInfo = configManager.Config.NAT.Copy();
        }

        private void ConfigManagerOnConfigChanged(Config config)
        {
            _currentNatInfo = config.NAT.Copy();
        }

        /// <summary>
        /// Explicit implementation is needed because both interfaces declare a parameterless Make,
        /// so this version is only reachable through an IFactory&lt;IPresentingInfo&gt; reference.
        /// </summary>
        IPresentingInfo IFactory<IPresentingInfo>.Make()
        {
            return MakeInfo();
        }

        public IViewingInfo Make()
        {
            return MakeInfo();
        }

        private RabbitViewingAndPresentingInfo MakeInfo()
        {
            // Every info from this factory carries the same RTSP password and the fixed user name.
            var info = new RabbitViewingAndPresentingInfo
                {
                    ConnectionInfo = _connectionInfoFactory.Make(),
                    IsWhiteboardOn = _whiteboard.IsVisible,
                    NetworkSettings = _currentNatInfo.Copy(),
                    NumberOfOutputs = _outputManager.NumberOfOutputs,
                    PrimaryDisplay = _primaryDisplaySource.Primary,
                    RtspPassword = _password,

                    // user name is always root for now
                    RtspUsername = "root"
                };

            Log.Debug("Made info: {0}", info);
            return info;
        }
    }
}
