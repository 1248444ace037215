/*
 * Drives a touch whiteboard overlay. It keeps a WPF InkCanvas in step with a shared whiteboard
 * exchange, and it exposes sources, snapshots, stored images, meetings and secure sessions to the
 * view as bindable properties and RelayCommands. The constructor only builds clients and wires
 * canvas events. Startup must follow: it subscribes to the Ixrinix fanout, pulls the initial state
 * through the JALVERA client, and connects the whiteboard pair either locally or to a meeting's
 * remote machine. Local strokes go out stamped with _clientID, and incoming commands are replayed
 * under _isSyncing so they are not echoed back. Most fanout handlers run through _syncContext.Send
 * on the dispatcher that constructed the object.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using FENVAVEL.Logging;
using ConejoCore;
using ConejoCore.Args;
using ConejoCore.ServerCommands;
using Fix.Jalvera.Quateza;
using Fix.Jalvera.Quateza.Common;
using Fix.Jalvera.Quateza.Common.Meetings;
using Fix.Jalvera.Quateza.Wifi;
using Fix.RemoteSite;
using Calrevel.Quateza.Touch.Controls;
using Calrevel.Quateza.Touch.DataObjects;
using Calrevel.Quateza.Touch.Resources;
using Calrevel.Quateza.Touch.Utilities;
using Calrevel.Quateza.Common.Meetings.ConejoMeetings;
using Calrevel.Quateza.Utilities;
using Calrevel.Quateza.Wifi;
using Calrevel.Common;
using Calrevel.Messaging;
using Calrevel.Messaging.IxrinixExchange;
using Calrevel.Messaging.IxrinixExchange.Message;
using Calrevel.Messaging.Fanout;
using Calrevel.Messaging.Rabbit.ModelFactory;
using Calrevel.Messaging.Rabbit.QueueingConsumerFactory;
using Calrevel.Messaging.WhiteBoardExchange;
using Calrevel.Messaging.WhiteBoardExchange.WhiteBoardMessage;
using Calrevel.Sys;
using Calrevel.Sys.Crypto;
using Calrevel.Sys.Crypto.Encryption;
using Application = System.Windows.Application;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using Image = System.Windows.Controls.Image;
using Point = System.Windows.Point;
using Size = System.Windows.Size;

namespace Calrevel.Quateza.Touch.ViewModels
{
    public class WhiteboardViewModel : ViewModelBase
    {
        private static readonly TraceQueue Log = new TraceQueue("Calrevel.Quateza.Touch.ViewModels.WhiteboardViewModel");

        /// <summary>
        /// Snapshot folder under Config.DataRoot, created by the constructor. SnapShotCmdExecute
        /// saves here only when no removable drive is ready.
        /// </summary>
        private readonly string _imagesPath;
        /// <summary>
        /// Pages are numbered from 1, so -1 means no page is selected yet. GenerateThumbnails sets
        /// the first real value, and every assignment through SelectedPage rebuilds the visible
        /// Images page.
        /// </summary>
        private int _selectedPage = -1;

        /// <summary>
        /// Wraps the dispatcher of the thread that runs the constructor. Send blocks the caller
        /// until the delegate has run on that dispatcher. If the caller is already on that thread,
        /// the delegate runs at once, which is why handlers can nest Send calls without
        /// deadlocking.
        /// </summary>
        private SynchronizationContext _syncContext;

        /// <summary>
        /// Size handed to the constructor. HandleWhiteboardCommand uses it, not the canvas's actual
        /// size, as the target when it scales incoming strokes and when it decides how to stretch a
        /// background image.
        /// </summary>
        private Size _canvasSize;
        /// <summary>
        /// A new Guid per view model instance. It is stamped on every outgoing draw, erase, clear,
        /// undo and redo message. Incoming draw and clear messages carrying this id are skipped,
        /// because their effect is already on the local canvas.
        /// </summary>
        private Guid _clientID;
        /// <summary>
        /// While set, StrokesChanged sends nothing and IsAutoShowEnabled stores values without an
        /// JALVERA.
        /// </summary>
        private bool _isSyncing;
        /// <summary>
        /// One-shot flag. Clear sets it just before emptying a non-empty stroke collection. The
        /// next Strokes_StrokesChanged call resets it and returns, so a local clear does not reach
        /// the draw path.
        /// </summary>
        private bool _isUndoRedoClearing;
        /// <summary>
        /// True only while SnapShotCmdExecute runs its delegate; SnapShotCmdCanExecute reads it to
        /// disable the command meanwhile.
        /// </summary>
        private bool _isProcessingSnapShot;
        /// <summary>
        /// Undo and redo availability comes from the whiteboard status at startup and later from
        /// the UndoStatusChange and RedoStatusChange messages. Each is combined with the visibility
        /// and annotation state in the matching CanExecute.
        /// </summary>
        private bool _isWhiteBoardUndoAvailable;
        private bool _isWhiteBoardRedoAvailable;

        /// <summary>
        /// Source slots shown to the view. UpdateSources keeps exactly five entries, padding with
        /// wrappers whose InputID is Guid.Empty and capping real inputs at five.
        /// </summary>
        private ObservableCollection<QuatezaInputInfoWrapper> _sources = new ObservableCollection<QuatezaInputInfoWrapper>();
        /// <summary>
        /// Set from NodeSettings at startup and from OutputCountChanged messages.
        /// UpdateIsSourceOneDuplicationEnabled enables duplication only when it is greater than
        /// one.
        /// </summary>
        private int _currentOutputCount;

        /// <summary>
        /// Last Wi-Fi status seen. FanoutClient_WifiConnectionInfo compares against it so a toast
        /// appears only when the status actually changes.
        /// </summary>
        private CalrevelWifiStatus _currentWifiStatus;

        /// <summary>
        /// Request/response client for the local server. Most calls go through
        /// ExecuteAndCheckForError. Shutdown disposes it and sets it to null.
        /// </summary>
        private JALVERAClient _jalveraClient;

        /// <summary>
        /// Sender and receiver for the whiteboard exchange. UpdateWhiteboardFanoutClients replaces
        /// both whenever the target machine changes. StartupWhiteboard and ShutdownWhiteboard start
        /// and stop them as a pair, and they always point at the same ConnectionInfo.
        /// </summary>
        private WhiteBoardExchangeSender _whiteboardSender;
        private WhiteBoardExchangeClient _whiteboardClient;
        /// <summary>
        /// Fanout client for server-wide events. It always targets the local connection and is
        /// started once in Startup.
        /// </summary>
        private IxrinixExchangeClient _ixrinixFanoutClient;

        private InkCanvas _canvas;

        private MessageDialog _dialog;
        private ToastNotification _toast;
        private readonly ISnapShotProvider _snapShotProvider;

        private readonly IConfigManager<Config> _configManager;

        /// <summary>
        /// Hides the main menu after MenuSlideOutSeconds. StartSlideTimer restarts it, and
        /// SlideOutTimerFinished stops it after one tick.
        /// </summary>
        private DispatcherTimer _slideOutTimer;
        /// <summary>
        /// Background saved while the whiteboard is hidden and restored when it is shown.
        /// HandleWhiteboardCommand also parks incoming image backgrounds here while the whiteboard
        /// is hidden.
        /// </summary>
        private Brush _lastBackground;

        /// <summary>
        /// These two fields collect pointer positions from mouse down to mouse up while erasing.
        /// That way a whole erase gesture becomes one erase message instead of one per move event.
        /// </summary>
        private bool _isUserDrawing;
        private List<StylusPoint> _eraserStroke;

        /// <summary>
        /// Read once in the constructor. Startup subscribes to Wi-Fi signal-strength messages only
        /// when this is set.
        /// </summary>
        private bool _showWifiSignalStrength;
        /// <summary>
        /// Gates ChangePresenterCommand. It is updated from the application status at startup and
        /// from ConnectedClientsChanged messages.
        /// </summary>
        private bool _isChangingPresenterAllowed;
        /// <summary>
        /// Copied into each SourceStatusVM when it is built or updated. Node settings change it.
        /// </summary>
        private bool _showSourceStatusDetail;
        /// <summary>
        /// Decrypts the session and persistent passwords carried in security messages before they
        /// are shown in the info pane.
        /// </summary>
        private IEncryption _encryption;

        /// <summary>
        /// Local server address on the messaging port. The whiteboard pair falls back to this
        /// whenever its remote connection drops.
        /// </summary>
        private ConnectionInfo _localConnectionInfo;

        /// <summary>
        /// Both factories are shared by every client this class creates, including the temporary
        /// JALVERA clients made for remote whiteboard status.
        /// </summary>
        private readonly ModelFactory _modelFactory;
        private readonly QueueingConsumerFactory _queueingConsumerFactory;

        /// <summary>
        /// Builds all state but starts no listening and makes no server calls. Startup must be
        /// called afterwards. The order matters in one place: InfoPaneVM is assigned before
        /// DockLocation, because the DockLocation setter writes InfoPaneVM.IsDisplayedOnLeft.
        /// </summary>
        public WhiteboardViewModel(Size size, InkCanvas canvas, MessageDialog dialog, ToastNotification toast, ISnapShotProvider snapShotProvider, IConfigManager<Config> configManager, JALVERAClient jalveraClient)
        {
            Log.Debug("Constructor start.");

            _jalveraClient = jalveraClient;

            //Scale the user interface by the screen size if the default scale setting hasn't been set
            if (size.Height < 1080 && Properties.Settings.Default.UserInterfaceScale == 1)
            {
                // Small screens get a proportional scale, but only while the setting is left at 1.
                // For example, a height of 720 gives ViewScale 720 / 1080 ≈ 0.667. Heights of 1080
                // or more, or any other configured scale, use the setting unchanged.
                ViewScale = size.Height / 1080;
            }
            else
            {
                ViewScale = Properties.Settings.Default.UserInterfaceScale;
            }

            _showWifiSignalStrength = Properties.Settings.Default.ShowWifiSignalStrenth;

            // InfoPaneVM is the shared singleton. It must be set here, before DockLocation, or the
            // DockLocation setter would run against a null InfoPaneVM whenever the configured
            // location differs from the enum default.
            InfoPaneVM = InfoPaneViewModel.Instance;
            _imagesPath = Path.Combine(Config.DataRoot, "Snapshots");
            // CreateDirectory does nothing if the folder already exists, so repeated construction
            // is harmless.
            Directory.CreateDirectory(_imagesPath);
            // Holds every thumbnail fetched from the server; Images shows only the 15 belonging to
            // SelectedPage.
            _originalImages = new List<ImageItem>();
            // Captured here so every later Send targets the UI dispatcher, even when fanout
            // callbacks arrive on other threads.
            _syncContext = new DispatcherSynchronizationContext(Dispatcher.CurrentDispatcher);
            _encryption = new RijndaelManagedEncryption();

            _clientID = Guid.NewGuid();

            _canvasSize = size;
            _canvas = canvas;
            _dialog = dialog;
            _toast = toast;
            _snapShotProvider = snapShotProvider;

            _configManager = configManager;
            DockLocation = _configManager.Config.DockLocation;

            // These handlers are attached to the current Strokes collection instance. Clearing
            // strokes keeps the same instance, so the subscription stays valid for the lifetime of
            // the canvas.
            _canvas.Strokes.StrokesChanged += Strokes_StrokesChanged;
            _canvas.PreviewMouseDown += Canvas_PreviewMouseDown;
            _canvas.MouseUp += Canvas_MouseUp;
            _canvas.MouseMove += Canvas_MouseMove;

            _localConnectionInfo = new ConnectionInfo(Properties.Settings.Default.ServerAddress, Calrevel.Messaging.Config.MessagePort, false);
            _modelFactory = new ModelFactory(Calrevel.Messaging.Config.MessageUser, Calrevel.Messaging.Config.MessagePassword);
            _queueingConsumerFactory = new QueueingConsumerFactory();

            // Creates the local whiteboard pair so that _whiteboardSender and _whiteboardClient
            // are never null. Startup may replace them with remote ones before anything is
            // started. Passing true lets local communication errors throw.
            UpdateWhiteboardFanoutClients(_localConnectionInfo, true);

            _ixrinixFanoutClient = new IxrinixExchangeClient(_localConnectionInfo, _modelFactory, _queueingConsumerFactory, true);
            // This DispatcherTimer constructor starts the timer immediately. The Stop call right
            // after leaves it idle until StartSlideTimer runs.
            _slideOutTimer = new DispatcherTimer(TimeSpan.FromSeconds(Properties.Settings.Default.MenuSlideOutSeconds), DispatcherPriority.Normal, SlideOutTimerFinished, Dispatcher.CurrentDispatcher);
            _slideOutTimer.Stop();
            // Full opacity until NodeSettings supplies TouchMenuIconTransparency.
            ToggleOpacity = 1;
            Images = new ObservableCollection<ImageItem>();

            ToggleMenuCommand = new RelayCommand(ToggleMenuCmdExecute);
            ToggleDockLocationCommand = new RelayCommand(ToggleDockLocationCmdExecute);
            ResetSliderTimerCommand = new RelayCommand(ResetSliderTimerCmdExecute);

            PenCommand = new RelayCommand(PenCmdExecute);
            EraserCommand = new RelayCommand(EraserCmdExecute);
            ThicknessCommand = new RelayCommand(ThicknessCmdExecute);
            PenColorCommand = new RelayCommand(PenColorCmdExecute);
            // Commands with a CanExecute predicate are re-evaluated when
            // CommandManager.InvalidateRequerySuggested is called. The handlers below do this
            // after changing the flags those predicates read.
            UndoCommand = new RelayCommand(UndoCmdExecute, UndoCmdCanExecute);
            RedoCommand = new RelayCommand(RedoCmdExecute, RedoCmdCanExecute);

            ToggleImageSelectorCommand = new RelayCommand(ToggleImageSelectorCmdExecute);
            SnapShotCommand = new RelayCommand(SnapShotCmdExecute, SnapShotCmdCanExecute);
            ClearCommand = new RelayCommand(ClearCmdExecute);
            ToggleWhiteboardCommand = new RelayCommand(ToggleWhiteboardCmdExecute);
            ToggleAnnotationCommand = new RelayCommand(ToggleAnnotationCmdExecute);
            PreviousPageCommand = new RelayCommand(PreviousPageCmdExecute, PreviousPageCmdCanExecute);
            NextPageCommand = new RelayCommand(NextPageCmdExecute, NextPageCmdCanExecute);
            LoadImageCommand = new RelayCommand(LoadImageCmdExecute, LoadImageCmdCanExecute);
            DeleteImageCommand = new RelayCommand(DeleteImageCmdExecute, DeleteImageCmdCanExecute);

            ShowSourceCommand = new RelayCommand(ShowSourceCmdExecute);
            SourceReorderedCommand = new RelayCommand(SourceReorderedCmdExecute);
            ToggleSourceAudioCommand = new RelayCommand(ToggleSourceAudioCmdExecute);
            RemoveSourceCommand = new RelayCommand(RemoveSourceCmdExecute);

            DuplicateCurrentSourceCommand = new RelayCommand(DuplicateSourceCmdExecute, DuplicateSourceCmdCanExecute);
            RotateSourcesCommand = new RelayCommand(RotateSourcesCmdExecute, RotateSourcesCmdCanExecute);
            ToggleCurrentSourceAudioCommand = new RelayCommand(ToggleAudioCmdExecute, ToggleAudioCmdCanExecute);
            RemoveCurrentSourceCommand = new RelayCommand(RemoveCurrentSourceCmdExecute, RemoveCurrentSourceCmdCanExecute);

            ToggleMeetingManagerCommand = new RelayCommand(ToggleMeetingManagerCmdExecute);
            StartEndMeetingCommand = new RelayCommand(StartEndMeetingCmdExecute);
            AcceptMeetingRequestCommand = new RelayCommand(AcceptMeetingRequestCmdExecute);
            DeclineMeetingRequestCommand = new RelayCommand(DeclineMeetingRequestCmdExecute);
            ChangePresenterCommand = new RelayCommand(ChangePresenterCmdExecute, ChangePresenterCmdCanExecute);
            AddRemoveMembersCommand = new RelayCommand(AddRemoveMembersCmdExecute);
            AcceptMeetingChangeCommand = new RelayCommand(AcceptMeetingChangeCmdExecute);
            CancelMeetingChangeCommand = new RelayCommand(CancelMeetingChangeCmdExecute);

            ToggleSecureSessionCommand = new RelayCommand(ToggleSecureSessionCmdExecute);

            ToggleShowSessionPasswordCommand = new RelayCommand(ToggleShowSessionPasswordCmdExecute);

            SourceRectangles = new ObservableCollection<SourceStatusVM>();
            Log.Debug("Constructor end.");
        }

        /// <summary>
        /// Writes a trace entry with the event name and all argument properties on one line. The
        /// canvas mouse handlers call it, so every mouse move over the canvas produces a trace
        /// entry.
        /// </summary>
        private static void LogEvent(string name, object arg)
        {
            Log.Trace("Handled {0} Args: {1}", name, arg.ReportAllPropertiesSingleLine());
        }

        public bool IsStarted { get; set; }

        /// <summary>
        /// Runs once per instance; a second call only logs a warning. All fanout subscriptions are
        /// registered before the fanout client starts. After that, the initial inputs, status,
        /// remote sites, input locations, thumbnails and whiteboard state are pulled with
        /// _isSyncing set, so property setters store values without calling the server back and
        /// replayed strokes are not resent.
        /// </summary>
        public void Startup()
        {
            if (IsStarted)
            {
                Log.Warn("Startup called, but it was already started!");
                return;
            }

            Log.Info("Starting.");
            IsStarted = true;

            //subscribe to fanout events
            _ixrinixFanoutClient.Listen(new WhiteboardStateChangedIxrinixExchangeMessage(FanoutClient_WhiteboardStateChangedReceived));
            _ixrinixFanoutClient.Listen(new ConfigurationInfoChangedIxrinixExchangeMessage(FanoutClient_ConfigurationInfoReceived));

            _ixrinixFanoutClient.Listen(new InputStatusChangedIxrinixExchangeMessage(FanoutClient_InputStatusReceived));
            _ixrinixFanoutClient.Listen(new InputsMovedIxrinixExchangeMessage(FanoutClient_InputsMovedReceived));

            _ixrinixFanoutClient.Listen(new InputImageThumbnailAvailableIxrinixExchangeMessage(FanoutClient_InputImageThumbnailAvailableReceived));

            _ixrinixFanoutClient.Listen(new MeetingMemberUpdateIxrinixExchangeMessage(FanoutClient_MeetingMemberUpdateReceived));
            _ixrinixFanoutClient.Listen(new MeetingRoleChangedIxrinixExchangeMessage(FanoutClient_MeetingRoleChangedReceived));
            _ixrinixFanoutClient.Listen(new NoMultisiteLicenseIxrinixExchangeMessage(FanoutClient_NoMultisiteLicenseReceived));
            _ixrinixFanoutClient.Listen(new ConnectedClientsChangedIxrinixExchangeMessage(FanoutClient_ConnectedClientsChangedReceived));

            _ixrinixFanoutClient.Listen(new OutputCountChangedIxrinixExchangeMessage(FanoutClient_OutputCountReceived));

            _ixrinixFanoutClient.Listen(new AnnotationStateChangedIxrinixExchangeMessage(FanoutClient_AnnotationStateChangedReceived));

            _ixrinixFanoutClient.Listen(new DuplicationStateChangedIxrinixExchangeMessage(FanoutClient_DuplicationStateChangedReceived));

            _ixrinixFanoutClient.Listen(new ApplicationExitingIxrinixExchangeMessage(FanoutClient_ApplicationExitingMessageReceived));

            _ixrinixFanoutClient.Listen(new RemoteSiteListChangedIxrinixExchangeMessage(FanoutClient_RemoteSiteListChanged));

            _ixrinixFanoutClient.Listen(new SecureSessionStateChangedIxrinixExchangeMessage(FanoutClient_SecureSessionStateChanged));
            _ixrinixFanoutClient.Listen(new SecuritySettingsChangedIxrinixExchangeMessage(FanoutClient_SecuritySettingsChanged));

            _ixrinixFanoutClient.Listen(new NodeSettingsChangedIxrinixExchangeMessage(FanoutClient_NodeSettingsChanged));
            _ixrinixFanoutClient.Listen(new OutputStatusChangedIxrinixExchangeMessage(FanoutClient_OutputStatusChanged));

            _ixrinixFanoutClient.Listen(new MeetingRequestsUpdateIxrinixExchangeMessage(FanoutClient_MeetingRequestsUpdate));

            _ixrinixFanoutClient.Listen(new ServiceModeEnteredIxrinixExchangeMessage(FanoutClient_ServiceModeEntered));
            _ixrinixFanoutClient.Listen(new ConnectToWhiteBoardIxrinixExchangeMessage(FanoutClient_ConnectToWhiteBoardReceived));

            _ixrinixFanoutClient.Listen(new IxrinixMessageIxrinixExchangeMessage(FanoutClient_IxrinixMessage));

            _ixrinixFanoutClient.Listen(new WifiConnectionInfoIxrinixExchangeMessage(FanoutClient_WifiConnectionInfo));

            _ixrinixFanoutClient.Listen(new WapCapacityChangedIxrinixExchangeMessage(FanoutClient_WapCapacityChanged));

            _ixrinixFanoutClient.Listen(new ToggleInfoIxrinixExchangeMessage(FanoutClient_ToggleInfo));
            _ixrinixFanoutClient.Listen(new SetInfoVisibilityIxrinixExchangeMessage(FanoutClient_SetInfoVisibility));

            if (_showWifiSignalStrength)
            {
                // Signal-strength updates are subscribed only when the setting was enabled at
                // construction; the Wi-Fi connection-state handler is always registered.
                _ixrinixFanoutClient.Listen(new WifiSignalStrengthIxrinixExchangeMessage(FanoutClient_WifiSignalStrength));
            }

            //set the default pen size
            PenSize = 3.0;

            //start the fanout clients
            Log.Debug("Starting FanoutClient");
            // Starts after every Listen call, so no message type arrives before its handler is
            // registered.
            _ixrinixFanoutClient.Start();

            //Update the sources
            _isSyncing = true;
            // Each initial query is checked by Response rather than Success.
            // ExecuteAndCheckForError may have shown an error dialog and returned, and a null
            // Response just skips that part of the startup.
            var input = ExecuteAndCheckForError(_jalveraClient.GetInputs);
            if (input.Response != null)
            {
                UpdateSources(input.Response);
            }

            //Update the meeting status
            var status = ExecuteAndCheckForError(_jalveraClient.GetApplicationStatus);
            if (status.Response != null)
            {
                var applicationStatus = status.Response;
                // Meeting role and requests are read before presenter permissions.
                // UpdateMeetingState fetches members when a role is active, so IsPresenting can be
                // evaluated.
                IsMeetingLicenseAvailable = applicationStatus.MultisiteEnabled;
                UpdateMeetingState(applicationStatus.CurrentRole);
                UpdateMeetingRequests();
                _isChangingPresenterAllowed = applicationStatus.IsChangingPresenterAllowed;

                InfoPaneVM.UpdateIxrinixInfo(applicationStatus.NodeSettings);

                // _isSyncing is still true here, so the IsAutoShowEnabled setter only stores the
                // value and does not toggle force display on the server.
                IsAutoShowEnabled = applicationStatus.IsForceManualDisplay;
                // The IsSourceOneDuplicated setter stores nothing. When the server value differs
                // from the current false field, it calls DuplicateSourceCmdExecute, which sends
                // SetSingleSource(true). The field itself changes only when a
                // DuplicationStateChanged message arrives.
                IsSourceOneDuplicated = applicationStatus.DuplicateInput1;

                // The output count is stored before UpdateIsSourceOneDuplicationEnabled runs a few
                // lines later, because that method reads it.
                _currentOutputCount = applicationStatus.NodeSettings.OutputCount;
                // Security state reuses the fanout handler, so startup and later
                // SecuritySettingsChanged messages set IsSecure and the password the same way.
                FanoutClient_SecuritySettingsChanged(applicationStatus.SecuritySettings);

                UpdateIsSourceOneDuplicationEnabled();
                // The notification badge shows when any current message is a Preemption; an empty
                // list clears it.
                IsNotificationPresent = applicationStatus.IxrinixMessages.Any(x => x.MessageType == IxrinixMessageType.Preemption);

                _currentWifiStatus = applicationStatus.WifiState;

                // The setting is a percentage, so for example 40 becomes an opacity of 0.4.
                ToggleOpacity = applicationStatus.NodeSettings.TouchMenuIconTransparency / 100.0;

                _showSourceStatusDetail = applicationStatus.NodeSettings.ShowSourceNetworkDiagnosticInfo;
            }

            //Update the remote sites
            var sites = ExecuteAndCheckForError(_jalveraClient.GetRemoteSites);
            if (sites.Response != null)
            {
                UpdateAddressBook(sites.Response);
            }

            var inputLocations = ExecuteAndCheckForError(_jalveraClient.GetInputLocations);
            if (inputLocations.Response != null)
            {
                // Input rectangles are placed after UpdateSources has filled _sources, because
                // MakeSourceStatusVM looks up status, diagnostics and layer index there.
                UpdateSourceRects(inputLocations.Response);
            }

            //Update the thumbnails and page
            GenerateThumbnails(1);

            //Check the WhiteBoard State
            var whiteboardResult = ExecuteAndCheckForError(_jalveraClient.GetWhiteBoardStatus);
            // In a meeting, state is read from the remote machine with a short-lived client. The
            // whiteboard pair is then re-pointed there before being started. Outside a meeting,
            // the local pair starts first and then the local state is replayed. _isSyncing is
            // cleared only when this status call returned a response.
            if (whiteboardResult.Response != null)
            {
                //Find out if we should be connected to a remote machine
                if (whiteboardResult.Response.InMeeting)
                {
                    // The temporary client is disposed after its single status call; the
                    // whiteboard pair gets its own connection next.
                    using (var tempClient = MakeJalveraClient(whiteboardResult.Response.RemoteConnectionInfo))
                    {
                        var remoteResult = ExecuteAndCheckForError(tempClient.GetWhiteBoardStatus);
                        if (remoteResult.Success)
                        {
                            SetWhiteboardState(remoteResult.Response);
                        }
                    }
                    // Remote pairs are built with false, so communication errors do not throw.
                    // OnWhiteboardConnectionChanged then moves the pair back to the local server.
                    UpdateWhiteboardFanoutClients(whiteboardResult.Response.RemoteConnectionInfo, false);
                    StartupWhiteboard();
                }
                else
                {
                    StartupWhiteboard();
                    SetWhiteboardState(whiteboardResult.Response);
                }

                _isSyncing = false;
                _isWhiteBoardRedoAvailable = whiteboardResult.Response.RedoAvailable;
                _isWhiteBoardUndoAvailable = whiteboardResult.Response.UndoAvailable;
            }

            Log.Info("Completed.");
            // Re-evaluates every CanExecute now that undo, redo, sources and presenter flags have
            // their initial values.
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Maps the visibility enum to two flags. Any value other than PrimaryOnly, SecondaryOnly
        /// or Both hides the info on both outputs. SetInfoVisibility then applies the single-output
        /// rule.
        /// </summary>
        private void FanoutClient_SetInfoVisibility(IxrinixInfoVisibility infoVisibility)
        {
            bool primary  = false, secondary = false;
            switch (infoVisibility)
            {
                case IxrinixInfoVisibility.PrimaryOnly:
                    primary = true;
                    break;
                case IxrinixInfoVisibility.SecondaryOnly:
                    secondary = true;
                    break;
                case IxrinixInfoVisibility.Both:
                    secondary = primary = true;
                    break;
                default:
                    break;
            }
            SetInfoVisibility(primary, secondary);
        }

        private void FanoutClient_ToggleInfo()
        {
            // Reuses the password-visibility command so a remote toggle steps through the same
            // cycle as a touch on the button.
            ToggleShowSessionPasswordCmdExecute(null);
        }

        /// <summary>
        /// Sends the same RotateLayers request as RotateSourcesCommand, but without its check for
        /// more than one visible source.
        /// </summary>
        public void RotateInputs()
        {
            Log.Info("Rotating inputs.");
            ExecuteAndCheckForError(_jalveraClient.RotateLayers);
        }

        /// <summary>
        /// After this the JALVERA and fanout clients are null and are not rebuilt, so this instance
        /// cannot be started again.
        /// </summary>
        public void Shutdown()
        {
            Log.Info("Shutdown started.");
            // The whiteboard pair is unhooked and stopped before the Ixrinix client, then the JALVERA
            // client is disposed.
            ShutdownWhiteboard();
            _ixrinixFanoutClient.Stop();
            _jalveraClient.Dispose();
            _jalveraClient = null;
            _whiteboardClient = null;
            _ixrinixFanoutClient = null;
            Log.Info("Shutdown completed.");
            IsStarted = false;
        }

        /// <summary>
        /// Runs an JALVERA and logs any failure under the calling member's name. With DisplayErrors on,
        /// the error is shown in a dialog; otherwise the whole application shuts down. The result
        /// is returned either way, so callers still check Success or Response.
        /// </summary>
        ServerResponse<T> ExecuteAndCheckForError<T>(Func<ServerResponse<T>> command, [CallerMemberName]string caller = "")
        {
            Log.Debug(string.Format("Executing {0}", caller));
            var result = command.Invoke();
            if (!result.Success)
            {
                // The failure is logged as fatal whatever the DisplayErrors setting, in the form
                // "caller|message", for example "ToggleWhiteboardCmdExecute|" followed by the
                // server's error text.
                Log.Fatal(string.Format("{0}|{1}", caller, result.ErrorMessage));
                if (Properties.Settings.Default.DisplayErrors)
                {
                    _dialog.ShowDialog("Error", result.ErrorMessage, "OK", string.Empty);
                }
                else
                {
                    // Shutdown is only requested; control still returns to the caller with the
                    // failed result.
                    Application.Current.Shutdown();
                }
            }
            return result;
        }

        /// <summary>
        /// Restarts the countdown from zero, so each call pushes the hide time out by a full
        /// interval. For example, with a 5 second setting, a touch 3 seconds after opening moves
        /// the hide from 5 s to 8 s.
        /// </summary>
        void StartSlideTimer()
        {
            if (_slideOutTimer.IsEnabled)
            {
                _slideOutTimer.Stop();
            }

            _slideOutTimer.Start();
        }

        /// <summary>
        /// Runs on the dispatcher when the interval elapses. Stopping makes it fire once per
        /// StartSlideTimer call instead of repeating.
        /// </summary>
        void SlideOutTimerFinished(object sender, EventArgs e)
        {
            Log.Trace("Timer finished, hiding menu.");
            IsMenuVisible = false;
            _slideOutTimer.Stop();
        }

        #region UI Properties

        private bool _isMenuVisible;
        /// <summary>
        /// Notifies only on an actual change. Several commands and canvas presses set it to false
        /// to close the menu.
        /// </summary>
        public bool IsMenuVisible
        {
            get { return _isMenuVisible; }
            set
            {
                if (_isMenuVisible != value)
                {
                    _isMenuVisible = value;
                    OnPropertyChanged("IsMenuVisible");
                    Log.Debug("MenuVisible set to " + IsMenuVisible);
                }
            }
        }
        private bool _isSourceMenuVisible;
        public bool IsSourceMenuVisible
        {
            get { return _isSourceMenuVisible; }
            set
            {
                if (_isSourceMenuVisible != value)
                {
                    _isSourceMenuVisible = value;
                    Log.Trace("SourceMenuVisible set to " + _isSourceMenuVisible);
                    OnPropertyChanged("IsSourceMenuVisible");
                }
            }
        }
        private bool _isImageSelectorVisible;
        public bool IsImageSelectorVisible
        {
            get { return _isImageSelectorVisible; }
            set
            {
                if (_isImageSelectorVisible != value)
                {
                    _isImageSelectorVisible = value;
                    Log.Trace("IsImageSelectorVisible set to " + _isImageSelectorVisible);
                    OnPropertyChanged("IsImageSelectorVisible");
                }
            }
        }
        private DockLocations _dockLocation;
        /// <summary>
        /// The info pane is placed on the left whenever the dock sits in either right-hand corner;
        /// both left corners put it on the right.
        /// </summary>
        public DockLocations DockLocation
        {
            get { return _dockLocation; }
            set
            {
                if (_dockLocation != value)
                {
                    _dockLocation = value;
                    Log.Trace("DockLocation set to {0}", _dockLocation);
                    InfoPaneVM.IsDisplayedOnLeft = _dockLocation == DockLocations.TopRight || _dockLocation == DockLocations.BottomRight;
                    OnPropertyChanged("DockLocation");
                }
            }
        }

        /// <summary>
        /// Gets or sets the opacity of the toggle
        /// </summary>
        private double _toggleOpacity;
        /// <summary>
        /// Holds 0 to 1; node settings supply it as a percentage divided by 100.
        /// </summary>
        public double ToggleOpacity
        {
            get { return _toggleOpacity; }
            set
            {
                if (_toggleOpacity != value)
                {
                    _toggleOpacity = value;
                    OnPropertyChanged("ToggleOpacity");
                }
            }
        }

        /// <summary>
        /// Gets or sets whether there are notifications present or not.
        /// </summary>
        private bool _isNotificationPresent;
        public bool IsNotificationPresent
        {
            get { return _isNotificationPresent; }
            set
            {
                if (_isNotificationPresent != value)
                {
                    _isNotificationPresent = value;
                    OnPropertyChanged("IsNotificationPresent");
                }
            }
        }

        /// <summary>
        /// Gets or sets the color of the pen used when drawing
        /// </summary>
        public Color PenColor
        {
            // No backing field. The value lives in the canvas's DefaultDrawingAttributes, so it
            // applies only to strokes drawn after the change.
            get { return _canvas.DefaultDrawingAttributes.Color; }
            private set
            {
                if (_canvas.DefaultDrawingAttributes.Color != value)
                {
                    _canvas.DefaultDrawingAttributes.Color = value;
                    OnPropertyChanged("PenColor");
                }
            }
        }

        /// <summary>
        /// Gets or sets the width and height of the drawing tip
        /// </summary>
        public double PenSize
        {
            get { return _canvas.DefaultDrawingAttributes.Width; }
            private set
            {
                if (_canvas.DefaultDrawingAttributes.Width != value)
                {
                    // Width and height are kept equal for a round tip. The eraser shape uses the
                    // same size, so local erasing matches the PenThickness sent in the erase
                    // message.
                    _canvas.DefaultDrawingAttributes.Width = value;
                    _canvas.DefaultDrawingAttributes.Height = value;

                    _canvas.EraserShape = new EllipseStylusShape(value, value);

                    //Toggle the edit mode to get it to acknowledge the changed width/height
                    var mode = _canvas.EditingMode;
                    _canvas.EditingMode = InkCanvasEditingMode.None;
                    _canvas.EditingMode = mode;

                    OnPropertyChanged("PenSize");
                }
            }
        }

        /// <summary>
        /// Gets or sets the current mode for the pen
        /// </summary>
        public InkCanvasEditingMode EditMode
        {
            // Stored on the canvas itself; Strokes_StrokesChanged and the mouse handlers read it
            // to tell drawing from erasing.
            get { return _canvas.EditingMode; }
            private set
            {
                if (_canvas.EditingMode != value)
                {
                    _canvas.EditingMode = value;
                    OnPropertyChanged("EditMode");
                }
            }
        }

        private bool _isWhiteboardVisible;
        /// <summary>
        /// Showing restores the saved background, or white the first time when nothing was saved.
        /// Hiding saves the current brush, which may be an image brush, and sets a transparent
        /// brush.
        /// </summary>
        public bool IsWhiteboardVisible
        {
            get { return _isWhiteboardVisible; }
            set
            {
                if (_isWhiteboardVisible != value)
                {
                    _isWhiteboardVisible = value;
                    OnPropertyChanged("IsWhiteboardVisible");

                    //We store the last background so it can be restored when the whiteboard is shown again
                    if (value)
                    {
                        if (_lastBackground == null)
                        {
                            _lastBackground = new SolidColorBrush(Colors.White);
                        }

                        CanvasBackground = _lastBackground;
                    }
                    else
                    {
                        _lastBackground = CanvasBackground;
                        CanvasBackground = new SolidColorBrush(Colors.Transparent);
                    }
                    //Only change drawing state if we are not annotating, as annotating will allow drawing when the whiteboard is active
                    if (!IsAnnotating)
                    {
                        CanDraw = value;
                    }
                }
            }
        }

        private bool _canDraw;
        /// <summary>
        /// The visibility and annotation setters together keep this equal to IsWhiteboardVisible OR
        /// IsAnnotating. For example, turning annotation off while the whiteboard is shown leaves
        /// it true, and hiding the whiteboard while annotating also leaves it true.
        /// </summary>
        public bool CanDraw
        {
            get { return _canDraw; }
            set
            {
                if (_canDraw != value)
                {
                    _canDraw = value;
                    OnPropertyChanged("CanDraw");
                }
            }
        }

        private bool _isAnnotating;
        public bool IsAnnotating
        {
            get { return _isAnnotating; }
            set
            {
                if (_isAnnotating != value)
                {
                    _isAnnotating = value;
                    //Only change drawing state if the the whiteboard is not visible, as the whiteboard will allow drawing when annotating is ON!
                    if (!IsWhiteboardVisible)
                    {
                        CanDraw = value;
                    }
                    OnPropertyChanged("IsAnnotating");
                }
            }
        }

        private AnnotationState _annotationState;
        /// <summary>
        /// Copied from the server's whiteboard status and AnnotationStateChanged messages;
        /// Unavailable disables annotation toggling and undo/redo outside the whiteboard.
        /// </summary>
        public AnnotationState AnnotationState
        {
            get { return _annotationState; }
            set
            {
                if (_annotationState != value)
                {
                    _annotationState = value;
                    OnPropertyChanged("AnnotationState");
                }
            }
        }

        private Brush _canvasBackground;
        /// <summary>
        /// Compares brush references, so assigning a freshly created brush always raises a
        /// notification, even when it has the same color.
        /// </summary>
        public Brush CanvasBackground
        {
            get { return _canvasBackground; }
            set
            {
                if (_canvasBackground != value)
                {
                    _canvasBackground = value;
                    OnPropertyChanged("CanvasBackground");
                }
            }
        }

        /// <summary>
        /// Full thumbnail list from the last GenerateThumbnails call; the paging commands slice it
        /// into 15-item pages.
        /// </summary>
        private List<ImageItem> _originalImages;

        private ObservableCollection<ImageItem> _images;
        public ObservableCollection<ImageItem> Images
        {
            get { return _images; }
            set
            {
                if (_images != value)
                {
                    _images = value;
                    OnPropertyChanged("Images");
                }
            }
        }

        private ObservableCollection<int> _pages;
        /// <summary>
        /// Holds 1..N for the thumbnail pages. GenerateThumbnails replaces the whole collection,
        /// and it stays null until the first call.
        /// </summary>
        public ObservableCollection<int> Pages
        {
            get { return _pages; }
            set
            {
                if (_pages != value)
                {
                    _pages = value;
                    OnPropertyChanged("Pages");
                }
            }
        }

        /// <summary>
        /// Gets or sets the selected page
        /// </summary>
        public int SelectedPage
        {
            get { return _selectedPage; }
            set
            {
                // No equality check, so assigning the same page still rebuilds Images and
                // requeries commands through CreateImagePageView.
                _selectedPage = value;
                OnPropertyChanged("SelectedPage");
                CreateImagePageView();
            }
        }

        private bool _isLoadingImages;
        public bool IsLoadingImages
        {
            get { return _isLoadingImages; }
            set
            {
                if (_isLoadingImages != value)
                {
                    _isLoadingImages = value;
                    OnPropertyChanged("IsLoadingImages");
                }
            }
        }

        /// <summary>
        /// The collection instance is normally kept; UpdateSources edits it in place so bindings
        /// stay attached.
        /// </summary>
        public ObservableCollection<QuatezaInputInfoWrapper> Sources
        {
            get
            {
                return _sources;
            }
            set
            {
                if (_sources != value)
                {
                    _sources = value;
                    OnPropertyChanged("Sources");
                }
            }
        }

        private bool _isAutoShowEnabled;
        public bool IsAutoShowEnabled
        {
            get { return _isAutoShowEnabled; }
            set
            {
                if (_isAutoShowEnabled != value)
                {
                    // During syncing the incoming server value is stored as is. Otherwise the
                    // server's force-display state is toggled, not set, and the local value
                    // changes only if that call's Response is true. Either way PropertyChanged is
                    // raised, so a binding that tried to change it re-reads the value actually
                    // stored.
                    if (_isSyncing)
                    {
                        _isAutoShowEnabled = value; //Don't check for error or it will be an infinite loop
                    }
                    else
                    {
                        var result = ExecuteAndCheckForError(()=>_jalveraClient.ToggleForceDisplay());
                        if (result.Response)
                        {
                            _isAutoShowEnabled = value;
                        }
                    }

                    OnPropertyChanged("IsAutoShowEnabled");
                }
            }
        }

        private bool _isSourceOneDuplicationEnabled;
        public bool IsSourceOneDuplicationEnabled
        {
            get { return _isSourceOneDuplicationEnabled; }
            set
            {
                // Always notifies, even when unchanged; only UpdateIsSourceOneDuplicationEnabled
                // assigns it here.
                _isSourceOneDuplicationEnabled = value;

                OnPropertyChanged("IsSourceOneDuplicationEnabled");
            }
        }

        private bool _isSourceOneDuplicated = false;
        public bool IsSourceOneDuplicated
        {
            get { return _isSourceOneDuplicated; }
            set
            {
                // The value is never stored here. Any assignment that differs from the current
                // state sends a SetSingleSource request for the opposite state. The field follows
                // only when FanoutClient_DuplicationStateChangedReceived reports the server's
                // answer.
                if (_isSourceOneDuplicated != value)
                {
                    DuplicateSourceCmdExecute(null);
                }
            }
        }

        QuatezaInputInfoWrapper _currentSource;
        public QuatezaInputInfoWrapper CurrentSource
        {
            get { return _currentSource; }
            set
            {
                _currentSource = value;
                OnPropertyChanged("CurrentSource");
            }
        }

        private Guid _currentSourceId = Guid.Empty;
        public Guid CurrentSourceID
        {
            get { return _currentSourceId; }
            set
            {
                // The id is kept even if no source matches, in which case CurrentSource becomes
                // null and the audio and remove commands disable after the requery.
                _currentSourceId = value;

                var source = _sources.FirstOrDefault(input => input.InputInfo.InputID == _currentSourceId);
                CurrentSource = source;

                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// Rebuilt from scratch by UpdateSourceRects and updated in place by input-status messages,
        /// matched by Guid.
        /// </summary>
        public ObservableCollection<SourceStatusVM> SourceRectangles { get; private set; }

        double _viewScale;
        public double ViewScale
        {
            get { return _viewScale; }
            set
            {
                if (_viewScale != value)
                {
                    _viewScale = value;
                    OnPropertyChanged("ViewScale");
                }
            }
        }


        #endregion UI Properties

        #region Meeting Properties

        bool _isMeetingLicenseAvailable;
        public bool IsMeetingLicenseAvailable
        {
            get { return _isMeetingLicenseAvailable; }
            set
            {
                if (_isMeetingLicenseAvailable != value)
                {
                    _isMeetingLicenseAvailable = value;
                    OnPropertyChanged("IsMeetingLicenseAvailable");
                }
            }
        }

        bool _isMeetingInProgress;
        /// <summary>
        /// UpdateMeetingState sets this from the role: None means no meeting, and any other role
        /// means one is in progress.
        /// </summary>
        public bool IsMeetingInProgress
        {
            get { return _isMeetingInProgress; }
            set
            {
                if (_isMeetingInProgress != value)
                {
                    _isMeetingInProgress = value;

                    OnPropertyChanged("IsMeetingInProgress");
                }
            }
        }

        bool _isMeetingManagerVisible;
        /// <summary>
        /// Closing the manager resets site selections, removes the temporary host entry and clears
        /// the site filter through ResetMeetingMenu.
        /// </summary>
        public bool IsMeetingManagerVisible
        {
            get { return _isMeetingManagerVisible; }
            set
            {
                if (_isMeetingManagerVisible != value)
                {
                    _isMeetingManagerVisible = value;

                    //Reset meeting menu buttons
                    if (!_isMeetingManagerVisible)
                    {
                        ResetMeetingMenu();
                    }

                    OnPropertyChanged("IsMeetingManagerVisible");
                }
            }
        }

        bool _isChoosingPresenter;
        public bool IsChoosingPresenter
        {
            get { return _isChoosingPresenter; }
            set
            {
                if (_isChoosingPresenter != value)
                {
                    _isChoosingPresenter = value;

                    OnPropertyChanged("IsChoosingPresenter");
                }
            }
        }

        bool _isEditingMembers;
        public bool IsEditingMembers
        {
            get { return _isEditingMembers; }
            set
            {
                if (_isEditingMembers != value)
                {
                    _isEditingMembers = value;

                    OnPropertyChanged("IsEditingMembers");
                }
            }
        }

        private bool _isAnnotationHintEnabled;
        /// <summary>
        /// UpdateSources turns this on when the hint count setting is positive and the first real
        /// input appears while no non-empty source exists yet.
        /// </summary>
        public bool IsAnnotationHintEnabled
        {
            get { return _isAnnotationHintEnabled; }
            set
            {
                if (_isAnnotationHintEnabled != value)
                {
                    _isAnnotationHintEnabled = value;

                    OnPropertyChanged("IsAnnotationHintEnabled");
                }
            }
        }

        MeetingRole _currentRole;
        /// <summary>
        /// IsPresenting is derived from this, so both are announced together.
        /// </summary>
        public MeetingRole CurrentRole
        {
            get { return _currentRole; }
            set
            {
                if (_currentRole != value)
                {
                    _currentRole = value;

                    OnPropertyChanged("CurrentRole");
                    OnPropertyChanged("IsPresenting");
                }
            }
        }

        public bool IsPresenting
        {
            // && binds tighter than ||, so the check for a member with RequestedPresenter applies
            // only to the Host case; a RequestedPresenter role is presenting unconditionally.
            get
            {
                // We're presenting if we are sharing, or we are the host and no member is sharing.
                return CurrentRole == MeetingRole.RequestedPresenter ||
                       CurrentRole == MeetingRole.Host && !MeetingMembers.Any(x => x.CurrentMeetingRole == MeetingRole.RequestedPresenter);
            }
        }

        int _selectedSiteCount;
        /// <summary>
        /// Maintained incrementally by Site_PropertyChanged: +1 for each IsSelected change to true
        /// and -1 for each change to false on a hooked site.
        /// </summary>
        public int SelectedSiteCount
        {
            get { return _selectedSiteCount; }
            set
            {
                if (_selectedSiteCount != value)
                {
                    _selectedSiteCount = value;

                    OnPropertyChanged("SelectedSiteCount");
                }
            }
        }

        ObservableCollection<MeetingMember> _meetingMembers = new ObservableCollection<MeetingMember>();
        /// <summary>
        /// Replaced wholesale on each server update. The callers raise IsPresenting themselves,
        /// because this setter only announces MeetingMembers.
        /// </summary>
        public ObservableCollection<MeetingMember> MeetingMembers
        {
            get { return _meetingMembers; }
            set
            {
                if (_meetingMembers != value)
                {
                    _meetingMembers = value;
                    OnPropertyChanged("MeetingMembers");
                }
            }
        }

        private ObservableCollection<MeetingRequest> _meetingRequests = new ObservableCollection<MeetingRequest>();
        public ObservableCollection<MeetingRequest> MeetingRequests
        {
            get { return _meetingRequests; }
            set
            {
                if (_meetingRequests != value)
                {
                    _meetingRequests = value;
                    OnPropertyChanged("MeetingRequests");
                }
            }
        }

        /// <summary>
        /// Address book behind RemoteSitesView. During presenter selection a temporary entry with
        /// Guid.Empty, standing for this unit, is inserted at index 0; RemoveTempHostSite takes it
        /// out again.
        /// </summary>
        List<RemoteSite> _remoteSites = new List<RemoteSite>();

        ListCollectionView _remoteSitesView;
        /// <summary>
        /// Wraps _remoteSites. UpdateAddressBook replaces the view with the list, so any filter set
        /// on the previous view is dropped.
        /// </summary>
        public ListCollectionView RemoteSitesView
        {
            get { return _remoteSitesView; }
            set
            {
                if (_remoteSitesView != value)
                {
                    _remoteSitesView = value;

                    OnPropertyChanged("RemoteSitesView");
                }
            }
        }

        private bool _isSecure;
        public bool IsSecure
        {
            get { return _isSecure; }
            set
            {
                if (_isSecure != value)
                {
                    _isSecure = value;

                    OnPropertyChanged("IsSecure");
                }
            }
        }

        private InfoPaneViewModel _infoPaneVM;
        /// <summary>
        /// Holds InfoPaneViewModel.Instance. The Wi-Fi signal handler writes to that same instance
        /// directly.
        /// </summary>
        public InfoPaneViewModel InfoPaneVM
        {
            get { return _infoPaneVM; }
            set
            {
                if (_infoPaneVM != value)
                {
                    _infoPaneVM = value;
                    OnPropertyChanged("InfoPaneVM");
                }
            }
        }

        private bool _inServiceMode;
        /// <summary>
        /// Set to true when the service-mode message arrives; nothing here sets it back to false.
        /// </summary>
        public bool InServiceMode
        {
            get { return _inServiceMode; }
            set
            {
                if (_inServiceMode != value)
                {
                    _inServiceMode = value;
                    OnPropertyChanged("InServiceMode");
                }
            }
        }

        bool _isWapFull;

        /// <summary>
        /// Notifies on every assignment, changed or not.
        /// </summary>
        public bool IsWapFull
        {
            get
            { 
                return _isWapFull;
            }
            set
            {
                _isWapFull = value;
                OnPropertyChanged("IsWapFull");
            }
        }

        #endregion

        #region Commands

        /// <summary>
        /// Each command is created once in the constructor; the Execute and CanExecute methods are
        /// below.
        /// </summary>
        public RelayCommand ToggleMenuCommand { get; set; }

        public RelayCommand ToggleDockLocationCommand { get; set; }

        public RelayCommand ResetSliderTimerCommand { get; set; }

        public RelayCommand PenCommand { get; set; }

        public RelayCommand EraserCommand { get; set; }

        public RelayCommand ThicknessCommand { get; set; }

        public RelayCommand PenColorCommand { get; set; }

        public RelayCommand UndoCommand { get; set; }

        public RelayCommand RedoCommand { get; set; }

        public RelayCommand SnapShotCommand { get; set; }
        public RelayCommand ToggleImageSelectorCommand { get; set; }

        public RelayCommand ClearCommand { get; set; }

        public RelayCommand ToggleWhiteboardCommand { get; set; }

        public RelayCommand ToggleAnnotationCommand { get; set; }

        public RelayCommand PreviousPageCommand { get; set; }

        public RelayCommand NextPageCommand { get; set; }

        public RelayCommand DeleteImageCommand { get; set; }

        public RelayCommand LoadImageCommand { get; set; }

        public RelayCommand ShowSourceCommand { get; set; }

        public RelayCommand SourceReorderedCommand { get; set; }

        public RelayCommand ToggleSourceAudioCommand { get; set; }

        public RelayCommand RemoveSourceCommand { get; set; }

        public RelayCommand DuplicateCurrentSourceCommand { get; set; }

        public RelayCommand RotateSourcesCommand { get; set; }

        public RelayCommand ToggleCurrentSourceAudioCommand { get; set; }

        public RelayCommand RemoveCurrentSourceCommand { get; set; }

        #region Meeting WB Commands

        public RelayCommand ToggleMeetingManagerCommand { get; set; }

        public RelayCommand StartEndMeetingCommand { get; set; }

        public RelayCommand AcceptMeetingRequestCommand { get; set; }

        public RelayCommand DeclineMeetingRequestCommand { get; set; }

        public RelayCommand ChangePresenterCommand { get; set; }

        public RelayCommand AddRemoveMembersCommand { get; set; }

        public RelayCommand AcceptMeetingChangeCommand { get; set; }

        public RelayCommand CancelMeetingChangeCommand { get; set; }

        #endregion Meeting WB Commands

        public RelayCommand ToggleSecureSessionCommand { get; set; }

        public RelayCommand ToggleShowSessionPasswordCommand { get; set; }


        #endregion Commands

        /// <summary>
        /// Opening the menu closes the image selector and meeting manager and starts the auto-hide
        /// countdown. Closing it leaves any running timer alone, whose tick only sets the menu to
        /// hidden again.
        /// </summary>
        void ToggleMenuCmdExecute(object param)
        {
            Log.Debug("Executing command");
            IsMenuVisible = !IsMenuVisible;
            if (IsMenuVisible)
            {
                IsImageSelectorVisible = false;
                IsMeetingManagerVisible = false;
                StartSlideTimer();
            }
        }

        void ToggleDockLocationCmdExecute(object param)
        {
            Log.Info("User Toggled Dock location.");

            // Cycles clockwise: TopRight → BottomRight → BottomLeft → TopLeft → TopRight. Any
            // other value leaves the location unchanged but is still written back to the config
            // below.
            switch (_dockLocation)
            {
                case DockLocations.TopRight:
                    DockLocation = DockLocations.BottomRight;
                    break;
                case DockLocations.BottomRight:
                    DockLocation = DockLocations.BottomLeft;
                    break;
                case DockLocations.BottomLeft:
                    DockLocation = DockLocations.TopLeft;
                    break;
                case DockLocations.TopLeft:
                    DockLocation = DockLocations.TopRight;
                    break;
            }

            _configManager.EditConfig(editableConfig =>
                                      {
                                          editableConfig.DockLocation = DockLocation;
                                          return true;
                                      });
        }

        void ResetSliderTimerCmdExecute(object param)
        {
            StartSlideTimer();
        }

        private void FanoutClient_ApplicationExitingMessageReceived()
        {
            // Send makes the shutdown run on the dispatcher, with exit code 0.
            _syncContext.Send(x =>
            {
                Log.Info("Shutting down because server is shutting down.");
                Application.Current.Shutdown(0);
            }, null);
        }

        private void FanoutClient_NodeSettingsChanged(NodeSettings settings)
        {
            _syncContext.Send(x =>
            {
                // Each settings update refreshes the toggle opacity and the info pane before
                // checking the two conditions that call ExitApp.
                ToggleOpacity = settings.TouchMenuIconTransparency / 100.0;
                InfoPaneVM.UpdateIxrinixInfo(settings);
                Log.Trace("NodeSettingsChanged.");
                // Compared with the primary output and thread culture the app is running with. A
                // mismatch calls ExitApp, but there is no return, so the diagnostic-detail flag
                // below is still updated.
                if (settings.PrimaryDisplayOutput != App.Primary) //(or SecondaryOutput changed, but we don't need to do anything about that right now)
                {
                    Log.Debug("PrimaryDisplayOutput changed, re-initializing view.");
                    ((App)Application.Current).ExitApp();
                }
                else if (settings.BackgroundLanguage != System.Threading.Thread.CurrentThread.CurrentCulture.TwoLetterISOLanguageName)
                {
                    Log.Debug("Background language changed, re-initializing view.");
                    ((App)Application.Current).ExitApp();
                }
                _showSourceStatusDetail = settings.ShowSourceNetworkDiagnosticInfo;
            }, null);
        }

        private void FanoutClient_OutputStatusChanged(QuatezaOutputInfo outputInfo)
        {
            _syncContext.Send(x =>
            {
                Log.Trace("OutputStatusChanged.");
                // Checks physical sizes, then resolution, then output count, against the values
                // held by App. The first mismatch calls ExitApp and stops the checks.
                if (outputInfo.APhysicalWidthMm != App.ScreenAPhysicalSize.Width ||
                    outputInfo.APhysicalHeightMm != App.ScreenAPhysicalSize.Height ||
                    outputInfo.BPhysicalWidthMm != App.ScreenBPhysicalSize.Width ||
                    outputInfo.BPhysicalHeightMm != App.ScreenBPhysicalSize.Height)
                {
                    Log.Trace("Physical ouput size changed, re-initializing view.");
                    ((App)Application.Current).ExitApp();
                    return;
                }
                if (outputInfo.HActive != App.ScreenResolution.Width || outputInfo.VActive != App.ScreenResolution.Height)
                {
                    Log.Trace("Output resolution changed, re-initializing view.");
                    ((App)Application.Current).ExitApp();
                    return;
                }
                if (outputInfo.OutputCount != App.OutputCount)
                {
                    Log.Trace("Output count changed, re-initializing view.");
                    ((App)Application.Current).ExitApp();
                }
            }, null);
        }

        private void FanoutClient_IxrinixMessage(List<IxrinixMessage> messages)
        {
            // Runs on the calling thread without _syncContext, setting the badge when any message
            // in the list is a Preemption.
            IsNotificationPresent = messages.Any(x => x.MessageType == IxrinixMessageType.Preemption);
        }

        private void FanoutClient_WifiConnectionInfo(CalrevelWifiStatus status)
        {
            _syncContext.Send(x =>
            {
                // The node settings are fetched on the dispatcher just to get the SSID for the
                // toast text. If the call fails, nothing is shown and _currentWifiStatus keeps its
                // old value, so the next message is compared against that.
                var nodeSettings = _jalveraClient.GetNodeSettings();
                if (nodeSettings.Success)
                {
                    string ssid = nodeSettings.Response.WifiInfo.SSID;
                    // A toast is shown only on a real status change: 10 seconds for connected
                    // (success) or disconnected (warning), and 2 minutes for connecting. Any other
                    // status is stored without a toast.
                    if (_currentWifiStatus != status)
                    {
                        switch (status)
                        {
                            case CalrevelWifiStatus.Connected:
                                if (_currentWifiStatus != CalrevelWifiStatus.Connected)
                                {
                                    _toast.ShowNotification(TimeSpan.FromSeconds(10), ToastNotification.ToastType.Success, string.Format(TouchStringResources.WifiConnected, ssid));
                                }
                                break;
                            case CalrevelWifiStatus.Disconnected:
                                if (_currentWifiStatus != CalrevelWifiStatus.Disconnected)
                                {
                                    _toast.ShowNotification(TimeSpan.FromSeconds(10), ToastNotification.ToastType.Warning, TouchStringResources.WifiDisconnected);
                                }
                                break;
                            case CalrevelWifiStatus.Connecting:
                                if (_currentWifiStatus != CalrevelWifiStatus.Connecting)
                                {
                                    _toast.ShowNotification(TimeSpan.FromMinutes(2), ToastNotification.ToastType.Success, String.Format(TouchStringResources.WifiConnecting, ssid));
                                }
                                break;
                            default:
                                break;
                        }
                        _currentWifiStatus = status;
                    }
                }
            }, null);
        }

        void PenCmdExecute(object param)
        {
            Log.Info("Setting EditMode to Ink.");
            EditMode = InkCanvasEditingMode.Ink;
        }

        void EraserCmdExecute(object param)
        {
            Log.Info("Setting EditMode to EraseByPoint.");
            // In EraseByPoint mode the InkCanvas erases locally by itself; the mouse handlers then
            // send the gesture to the other clients.
            EditMode = InkCanvasEditingMode.EraseByPoint;
        }

        void ThicknessCmdExecute(object param)
        {
            // Convert.ToInt32 accepts a number or a numeric string. A double is rounded to the
            // nearest integer, with ties going to the even number, so 2.5 becomes 2.
            var size = Convert.ToInt32(param);
            Log.Info("Setting pen thickness to " + size);
            PenSize = size;
        }

        void PenColorCmdExecute(object param)
        {
            // The parameter must be a SolidColorBrush; anything else throws InvalidCastException
            // on the cast.
            var brush = (SolidColorBrush)param;
            PenColor = brush.Color;
        }

        bool UndoCmdCanExecute(object param)
        {
            // Needs server-side undo history, and either the whiteboard shown or annotation active
            // with a state other than Unavailable. For example, history exists, the whiteboard is
            // hidden and IsAnnotating is false, so the result is false.
            return _isWhiteBoardUndoAvailable && (IsAnnotating && AnnotationState != AnnotationState.Unavailable || IsWhiteboardVisible);
        }
        void UndoCmdExecute(object param)
        {
            // Undo runs on the server. The canvas changes only when the UndoCommands message
            // returns the full command list to replay.
            _whiteboardSender.SendMessage(new UndoWhiteBoardMessage(_clientID));
        }

        bool RedoCmdCanExecute(object param)
        {
            return _isWhiteBoardRedoAvailable && (IsAnnotating && AnnotationState != AnnotationState.Unavailable || IsWhiteboardVisible);
        }
        void RedoCmdExecute(object param)
        {
            _whiteboardSender.SendMessage(new RedoWhiteBoardMessage(_clientID));
        }

        bool SnapShotCmdCanExecute(object param)
        {
            return !_isProcessingSnapShot;
        }
        void SnapShotCmdExecute(object param)
        {
            // Without a provider the command does nothing and logs nothing.
            if (_snapShotProvider == null)
            {
                return;
            }

            _syncContext.Send(x =>
            {
                try
                {
                    _isProcessingSnapShot = true;
                    Bitmap image;

                    // The provider is asked with false while the whiteboard is shown and with true
                    // otherwise; a null image ends the command without saving.
                    if (IsWhiteboardVisible)
                    {
                        image = _snapShotProvider.GetSnapShot(false);
                    }
                    else
                    {
                        image = _snapShotProvider.GetSnapShot(true);
                    }

                    if (image == null)
                    {
                        return;
                    }

                    // The first ready removable drive, in GetDrives order, receives the file;
                    // otherwise it goes to the local snapshot folder.
                    DriveInfo usbDrive = DriveInfo.GetDrives().FirstOrDefault(d => d.DriveType == DriveType.Removable && d.IsReady);
                    // The name is the date and 12-hour time down to seconds, with the AM/PM
                    // designator, so two snapshots within one second get the same name.
                    string fileName = String.Format("Ixrinix{0:yyyy-MM-dd_hh-mm-sstt}.jpg", DateTime.Now);

                    string fileSave;
                    if (usbDrive != null)
                    {
                        fileSave = Path.Combine(usbDrive.RootDirectory.ToString(), fileName);
                    }
                    else
                    {
                        fileSave = Path.Combine(_imagesPath, fileName);
                    }
                    if (!string.IsNullOrWhiteSpace(fileSave))
                    {
                        image.Save(fileSave);
                        Log.Info("Saved snapShot image: " + fileSave);
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from capture or save is logged as a warning and swallowed, and
                    // finally clears the busy flag so the command enables again.
                    Log.Warn(ex, "Failed to save snapshot image.");
                }
                finally
                {
                    _isProcessingSnapShot = false;
                }
            }, null);
        }

        void ClearCmdExecute(object param)
        {
            // The menu closes before the confirmation dialog opens.
            IsMenuVisible = false;
            _dialog.ShowDialog(TouchStringResources.ClearAnnotationTitle, TouchStringResources.ClearAnnotationMessage, TouchStringResources.Yes, TouchStringResources.No,
                               result =>
                               {
                                   if (result)
                                   {
                                       // The local clear is kept out of the draw path by
                                       // _isUndoRedoClearing, and other clients receive the clear
                                       // message. The message carries _clientID, so this instance
                                       // skips its own clear when it comes back.
                                       Clear();
                                       _whiteboardSender.SendMessage(new ClearWhiteBoardMessage(_clientID));
                                   }
                               });
        }

        /// <summary>
        /// async void, because it is bound as a command handler. The loading flag covers the
        /// thumbnail fetch, and opening always returns to page 1.
        /// </summary>
        async void ToggleImageSelectorCmdExecute(object param)
        {
            if (!IsImageSelectorVisible)
            {
                IsMenuVisible = false;
                IsLoadingImages = true;
                IsImageSelectorVisible = true;
                await GenerateThumbnails(1);
                IsLoadingImages = false;
            }
            else
            {
                IsImageSelectorVisible = false;
            }
        }

        void ToggleWhiteboardCmdExecute(object param)
        {
            // Only asks the server. IsWhiteboardVisible changes when the WhiteboardStateChanged
            // fanout message comes back.
            if (IsWhiteboardVisible)
            {
                ExecuteAndCheckForError(_jalveraClient.DisableWhiteboard);
            }
            else
            {
                ExecuteAndCheckForError(_jalveraClient.EnableWhiteboard);
            }
        }

        void ToggleAnnotationCmdExecute(object param)
        {
            // Does nothing while annotation is Unavailable.
            if (AnnotationState == AnnotationState.Unavailable)
            {
                return;
            }

            if (IsWhiteboardVisible)
            {
                // When leaving the whiteboard, annotation is switched on first if it was off, so
                // the user lands in annotation mode. Without the whiteboard, the state toggles
                // between InputAnnotating and Dormant. Local flags follow the
                // AnnotationStateChanged message.
                if (!IsAnnotating)
                {
                    ExecuteAndCheckForError(()=>_jalveraClient.SetAnnotationState(AnnotationState.InputAnnotating));
                }
                ExecuteAndCheckForError(_jalveraClient.DisableWhiteboard);
            }
            else
            {
                if (!IsAnnotating)
                {
                    ExecuteAndCheckForError(() => _jalveraClient.SetAnnotationState(AnnotationState.InputAnnotating));
                }
                else
                {
                    ExecuteAndCheckForError(() => _jalveraClient.SetAnnotationState(AnnotationState.Dormant));
                }
            }
        }

        void Strokes_StrokesChanged(object sender, StrokeCollectionChangedEventArgs e)
        {
            // Both syncing and a local clear suppress sending. The one-shot clear flag is reset on
            // either path, so any suppressed change consumes it.
            if (_isSyncing || _isUndoRedoClearing)
            {
                _isUndoRedoClearing = false;
                return;
            }

            // Only strokes added in Ink mode are sent. Removals, and the stroke edits the
            // InkCanvas makes while erasing, are ignored here; erasing is sent by the mouse
            // handlers as one gesture.
            if (EditMode == InkCanvasEditingMode.Ink)
            {
                foreach (Stroke stroke in e.Added)
                {
                    WhiteBoardDraw drawCommand = new WhiteBoardDraw();
                    // The canvas's actual size travels with the stroke so the receiver can scale
                    // it. Sizes and widths are truncated to integers, so for example a width of
                    // 3.7 becomes 3.
                    drawCommand.CanvasWidth = (int)_canvas.ActualWidth;
                    drawCommand.CanvasHeight = (int)_canvas.ActualHeight;
                    drawCommand.PenThickness = (int)stroke.DrawingAttributes.Width;
                    // Color.ToString yields "#AARRGGBB". Removing two characters after the '#'
                    // leaves "#RRGGBB", so for example "#FFFF0000" becomes "#FF0000".
                    drawCommand.Color = stroke.DrawingAttributes.Color.ToString().Remove(1, 2);//we need to manually remove the alpha!!
                    drawCommand.ClientConnectionID = _clientID;
                    drawCommand.Points = new List<WhiteBoardPoint>();
                    foreach (StylusPoint p in stroke.StylusPoints)
                    {
                        // Coordinates are truncated to whole units before sending, so received
                        // strokes can differ from the original by less than one unit per point.
                        drawCommand.Points.Add(new WhiteBoardPoint() { X = (int)p.X, Y = (int)p.Y });
                    }
                    // Each added stroke is sent as its own message, without waiting for any reply.
                    _whiteboardSender.SendMessage(new DrawWhiteBoardMessage(drawCommand));
                }
            }
        }

        /// <summary>
        /// A fresh point list is started only when the press begins in erase mode. Any press on the
        /// canvas also closes the main menu.
        /// </summary>
        void Canvas_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            LogEvent("PreviewMouseDown", e);
            _isUserDrawing = true;
            if (EditMode == InkCanvasEditingMode.EraseByPoint)
            {
                _eraserStroke = new List<StylusPoint>();
            }
            IsMenuVisible = false;
        }

        void Canvas_MouseMove(object sender, MouseEventArgs e)
        {
            LogEvent("MouseMove", e);
            // Points are recorded only between press and release in erase mode, in canvas
            // coordinates.
            if (_isUserDrawing && EditMode == InkCanvasEditingMode.EraseByPoint)
            {
                var p = e.GetPosition(_canvas);
                _eraserStroke.Add(new StylusPoint(p.X, p.Y));
            }
        }

        void Canvas_MouseUp(object sender, MouseButtonEventArgs e)
        {
            LogEvent("MouseUp", e);
            _isUserDrawing = false;
            // A gesture with at least one recorded move point becomes a single erase message. The
            // receiver reads only IsErase, the points and the thickness; the white color is not
            // used by HandleWhiteboardCommand for erasing.
            if (EditMode == InkCanvasEditingMode.EraseByPoint && _eraserStroke.Count > 0)
            {
                WhiteBoardDraw eraseCommand = new WhiteBoardDraw();
                eraseCommand.CanvasWidth = (int)_canvas.ActualWidth;
                eraseCommand.CanvasHeight = (int)_canvas.ActualHeight;
                // PenSize is also the local eraser size, so the remote erase width matches the
                // local one after truncation to int.
                eraseCommand.PenThickness = (int)PenSize;
                eraseCommand.Color = Colors.White.ToString();
                eraseCommand.ClientConnectionID = _clientID;
                eraseCommand.IsErase = true;
                eraseCommand.Points = new List<WhiteBoardPoint>();
                foreach (StylusPoint p in _eraserStroke)
                {
                    eraseCommand.Points.Add(new WhiteBoardPoint() { X = (int)p.X, Y = (int)p.Y });
                }
                _whiteboardSender.SendMessage(new DrawWhiteBoardMessage(eraseCommand));
            }
            // Marks the release handled so it does not bubble to parent elements.
            e.Handled = true;
        }

        private void WhiteboardClient_DrawReceived(WhiteBoardDraw drawCommand)
        {
            Log.Info("Draw for id {0}", drawCommand.ClientConnectionID);
            // Messages with this instance's id are skipped, because the stroke is already on the
            // local canvas.
            if (drawCommand.ClientConnectionID != _clientID)
            {
                // The flag holds for the whole call because HandleWhiteboardCommand runs through
                // a blocking Send. The StrokesChanged it raises on the UI thread therefore still
                // sees the flag and sends nothing.
                _isSyncing = true;
                _syncContext.Send(x => HandleWhiteboardCommand(drawCommand), null);
                _isSyncing = false;
            }
        }

        private void WhiteboardClient_ClearReceived(Guid clientID)
        {
            // Skips this instance's own clear, which ClearCmdExecute already applied locally.
            if (clientID != _clientID)
            {
                _syncContext.Send(x =>
                {
                    Log.Debug("Clear from Rabbit");
                    Clear();
                }, null);
            }
        }

        private void FanoutClient_WhiteboardStateChangedReceived(bool isWhiteboardVisible)
        {
            // The duplication option is recomputed because UpdateIsSourceOneDuplicationEnabled is
            // refreshed whenever whiteboard visibility changes.
            _syncContext.Send(x =>
            {
                IsWhiteboardVisible = isWhiteboardVisible;
                UpdateIsSourceOneDuplicationEnabled();
            }, null);
        }

        /// <summary>
        /// The message carries the complete command list after an undo or redo. The canvas is
        /// cleared and everything is replayed under _isSyncing, so none of it is sent again. A
        /// shown whiteboard gets a white background first, in case no image command follows.
        /// </summary>
        private void WhiteboardClient_UndoCommandsReceived(List<WhiteBoardDraw> args)
        {
            _syncContext.Send(x =>
            {
                _isSyncing = true;

                if (IsWhiteboardVisible)
                {
                    CanvasBackground = new SolidColorBrush(Colors.White);
                }

                _canvas.Strokes.Clear();

                foreach (WhiteBoardDraw c in args)
                {
                    HandleWhiteboardCommand(c);
                }

                _isSyncing = false;
            }, null);
        }

        private void FanoutClient_ConfigurationInfoReceived(QuatezaConfigurationInfo configInfo)
        {
            // Sets the value under _isSyncing so it is stored without toggling force display back
            // on the server. This runs on the calling thread, not through _syncContext.
            _isSyncing = true;
            IsAutoShowEnabled = configInfo.ShowInputsUponConnection;
            _isSyncing = false;
        }

        private void WhiteboardClient_UndoStatusChangeReceived(bool available)
        {
            _syncContext.Send(x =>
            {
                _isWhiteBoardUndoAvailable = available;
                // The requery re-evaluates Undo and Redo CanExecute with the new flag.
                CommandManager.InvalidateRequerySuggested();
            }, null);
        }

        private void WhiteboardClient_RedoStatusChangeReceived(bool available)
        {
            _syncContext.Send(x =>
            {
                _isWhiteBoardRedoAvailable = available;
                CommandManager.InvalidateRequerySuggested();
            }, null);
        }

        private void FanoutClient_AnnotationStateChangedReceived(AnnotationState state)
        {
            _syncContext.Send(x =>
            {
                AnnotationState = state;
                // IsAnnotating is true only for InputAnnotating; through its setter that also
                // updates CanDraw while the whiteboard is hidden.
                IsAnnotating = state == AnnotationState.InputAnnotating;
                CommandManager.InvalidateRequerySuggested();
            }, null);
        }

        private void FanoutClient_ConnectToWhiteBoardReceived(ConnectionInfo targetConnectionInfo)
        {
            // Order matters: clear the canvas, stop and unhook the current pair, build a
            // non-throwing pair for the target, start it, then replay the target's full state. If
            // the status call fails, the new pair stays connected with an empty canvas.
            _syncContext.Send(x =>
            {
                Log.Debug("ConnectToWhiteBoardReceived for {0}", targetConnectionInfo);
                Clear();
                ShutdownWhiteboard();
                UpdateWhiteboardFanoutClients(targetConnectionInfo, false);
                StartupWhiteboard();
                Log.Debug("Getting White Board Status for {0}", targetConnectionInfo);
                var results = MakeJalveraClient(targetConnectionInfo).GetWhiteBoardStatus();
                if (!results.Success)
                {
                    Log.Warn("Error getting whiteboard status from {0}. Error: {1}", targetConnectionInfo, results.ErrorMessage); 
                    return;
                }
                var whiteBoardStatus = results.Response;
                Log.Debug("Number of Commands sent {0}", whiteBoardStatus.Commands.Count);
                SetWhiteboardState(whiteBoardStatus);
            }, null);
        }

        /// <summary>
        /// This whiteboard clears the canvas.
        /// </summary>
        void Clear()
        {
            Log.Debug("Clear this Puppy");
            // The flag is set only when there are strokes. It is consumed by the next
            // StrokesChanged call, and left set without one it would swallow the next locally
            // drawn stroke.
            if (_canvas.Strokes.Count > 0)
            {
                _isUndoRedoClearing = true;
                _canvas.Strokes.Clear();
            }

            // A shown whiteboard is reset to plain white, dropping any loaded image background. A
            // hidden one keeps its transparent background.
            if (IsWhiteboardVisible)
            {
                CanvasBackground = new SolidColorBrush(Colors.White); //set background for transparent color of white
            }
        }

        private void StartupWhiteboard()
        {
            // Listen calls come before _whiteboardClient.Start, as the Ixrinix handlers come before
            // its Start.
            _whiteboardSender.ConnectionChanged += OnWhiteboardConnectionChanged;
            // Both connection handlers are attached before either client starts, so a failure
            // during startup already triggers the fallback to local.
            _whiteboardClient.ConnectionChanged += OnWhiteboardConnectionChanged;
            _whiteboardSender.Start();
            _whiteboardClient.Listen(new DrawWhiteBoardMessage(WhiteboardClient_DrawReceived));
            _whiteboardClient.Listen(new UndoCommandsWhiteBoardMessage(WhiteboardClient_UndoCommandsReceived));
            _whiteboardClient.Listen(new ClearWhiteBoardMessage(WhiteboardClient_ClearReceived));
            _whiteboardClient.Listen(new RedoStatusChangeWhiteBoardMessage(WhiteboardClient_RedoStatusChangeReceived));
            _whiteboardClient.Listen(new UndoStatusChangeWhiteBoardMessage(WhiteboardClient_UndoStatusChangeReceived));
            Log.Debug("Starting WhiteboardFanoutClient");
            _whiteboardClient.Start();
        }

        private void ShutdownWhiteboard()
        {
            // Handlers are detached first, so stopping the clients cannot trigger the reconnect in
            // OnWhiteboardConnectionChanged. The canvas clear adds no strokes, so
            // Strokes_StrokesChanged sends nothing for it.
            _whiteboardSender.ConnectionChanged -= OnWhiteboardConnectionChanged;
            _whiteboardClient.ConnectionChanged -= OnWhiteboardConnectionChanged;
            _canvas.Strokes.Clear();
            Log.Debug("Shutting down WhiteboardFanoutClient");
            _whiteboardClient.Stop();
            _whiteboardSender.Stop();
        }

        private void OnWhiteboardConnectionChanged(ConnectionStatus status, string info)
        {
            // Any status other than Connected or Connecting moves the pair to the local server,
            // with exceptions enabled again. This also happens when the pair was already local, in
            // which case it is rebuilt.
            if (status == ConnectionStatus.Connected || status == ConnectionStatus.Connecting)
            {
                return;
            }
            Log.Warn("Whiteboard connection changed: {0} {1}. Connecting to local whiteboard.", status, info);
            ShutdownWhiteboard();
            UpdateWhiteboardFanoutClients(_localConnectionInfo, true);
            StartupWhiteboard();
        }

        private void SetWhiteboardState(WhiteBoardStatus status)
        {
            // Annotation and visibility are applied before the replay, so image commands in the
            // list go to CanvasBackground or _lastBackground according to the restored visibility.
            AnnotationState = status.CurrentAnnotationState;
            IsAnnotating = AnnotationState == AnnotationState.InputAnnotating;
            IsWhiteboardVisible = status.IsWhiteBoardEnabled;
            _isSyncing = true;
            foreach (WhiteBoardDraw c in status.Commands)
            {
                HandleWhiteboardCommand(c);
            }
            // Clears the flag unconditionally, even when the caller had set it beforehand.
            _isSyncing = false;
        }

        /// <summary>
        /// Replays one command. If the sender's canvas size differs from this canvas's actual size,
        /// points are scaled to _canvasSize. For example, a 1920×1080 sender and a 1280×720 canvas
        /// give scaleX = scaleY ≈ 0.667. Canvas changes go through _syncContext.Send, which runs
        /// inline when already on the dispatcher.
        /// </summary>
        private void HandleWhiteboardCommand(WhiteBoardDraw drawCommand)
        {
            double scaleX = 1.0, scaleY = 1.0;
            if (_canvas.ActualWidth != drawCommand.CanvasWidth || _canvas.ActualHeight != drawCommand.CanvasHeight)
            {
                scaleX = _canvasSize.Width / drawCommand.CanvasWidth;
                scaleY = _canvasSize.Height / drawCommand.CanvasHeight;
            }

            if (drawCommand.ImageCommand)
            {
                _syncContext.Send(x =>
                {
                    BitmapImage image = new BitmapImage();
                    image.BeginInit();
                    image.StreamSource = new MemoryStream(drawCommand.BackgroundImage);
                    image.EndInit();

                    ImageBrush brush = new ImageBrush(image);
                    // Images larger than the canvas in either dimension are scaled uniformly to
                    // fit; smaller ones are drawn at their own size.
                    if (image.Width > _canvasSize.Width || image.Height > _canvasSize.Height)
                    {
                        brush.Stretch = Stretch.Uniform;
                    }
                    else
                    {
                        brush.Stretch = Stretch.None;
                    }

                    // While the whiteboard is hidden the image is held in _lastBackground and
                    // appears when the whiteboard is shown.
                    if (IsWhiteboardVisible)
                    {
                        CanvasBackground = brush;
                    }
                    else
                    {
                        _lastBackground = brush;
                    }
                }, null);
            }
            else if (drawCommand.IsErase)
            {
                _syncContext.Send(x =>
                {
                    StylusPointCollection points = new StylusPointCollection();
                    foreach (WhiteBoardPoint p in drawCommand.Points)
                    {
                        points.Add(new StylusPoint(p.X, p.Y));
                    }
                    // Erase points always pass through StrokeInterpolater.Interpolate with the
                    // scale factors, even when both are 1.0, unlike the draw path below.
                    points = StrokeInterpolater.Interpolate(points, scaleX, scaleY);

                    List<Point> eraseLine = new List<Point>();
                    foreach (var point in points)
                    {
                        eraseLine.Add(new Point(point.X, point.Y));
                    }

                    // The eraser width is the sender's thickness, without scaling.
                    EllipseStylusShape eraserShape = new EllipseStylusShape(drawCommand.PenThickness, drawCommand.PenThickness);
                    // Every stroke touched by the erase path is replaced by what GetEraseResult
                    // leaves of it, which may be several pieces or none. The removals and
                    // additions raise StrokesChanged, which the callers' _isSyncing keeps from
                    // being sent.
                    StrokeCollection hitStrokes = _canvas.Strokes.HitTest(eraseLine, eraserShape);
                    List<StrokeCollection> erasings = new List<StrokeCollection>();

                    foreach (Stroke stroke in hitStrokes)
                    {
                        erasings.Add(stroke.GetEraseResult(eraseLine, eraserShape));
                    }

                    // Replace the old strokes with the new potentially-partial strokes
                    _canvas.Strokes.Remove(hitStrokes);
                    foreach (StrokeCollection erasing in erasings)
                    {
                        _canvas.Strokes.Add(erasing);
                    }
                }, null);
            }
            else
            {
                //generate the StylusPoints as they are needed to draw the stroke
                StylusPointCollection points = new StylusPointCollection();
                foreach (WhiteBoardPoint p in drawCommand.Points)
                {
                    points.Add(new StylusPoint(p.X, p.Y));
                }

                Stroke stroke = null;

                // Points are interpolated only when scaling is needed; same-size canvases use the
                // received points directly.
                if (scaleX != 1.0 || scaleY != 1.0)
                {
                    stroke = new Stroke(StrokeInterpolater.Interpolate(points, scaleX, scaleY));
                }
                else
                {
                    stroke = new Stroke(points);
                }

                //sanitize the color for the Color parse
                string color = drawCommand.Color.StartsWith("#") ? drawCommand.Color : "#" + drawCommand.Color;

                // ConvertFromString throws on a string that is not a valid color; a prefixed value
                // like "#FF0000" is accepted unchanged.
                stroke.DrawingAttributes.Color = (Color)ColorConverter.ConvertFromString(color);
                stroke.DrawingAttributes.Width = drawCommand.PenThickness;
                stroke.DrawingAttributes.Height = drawCommand.PenThickness;
                stroke.DrawingAttributes.StylusTip = StylusTip.Ellipse;

                // The stroke may be built on the calling thread, but it is added to the canvas on
                // the dispatcher.
                _syncContext.Send(x =>
                {
                    _canvas.Strokes.Add(stroke);
                }, null);
            }
        }

        bool PreviousPageCmdCanExecute(object param)
        {
            // Pages start at 1, so the command is disabled on the first page.
            return SelectedPage > 1;
        }
        void PreviousPageCmdExecute(object param)
        {
            if (SelectedPage > 1)
            {
                SelectedPage--;
            }
        }

        bool NextPageCmdCanExecute(object param)
        {
            // Disabled before the first thumbnail load, while Pages is null, and on the last page,
            // where SelectedPage equals Pages.Count.
            return (Pages != null && SelectedPage < Pages.Count);
        }
        void NextPageCmdExecute(object param)
        {
            if (SelectedPage < Pages.Count)
            {
                SelectedPage++;
            }
        }

        bool LoadImageCmdCanExecute(object param)
        {
            return param != null;
        }
        void LoadImageCmdExecute(object param)
        {
            // The selector closes immediately. The result of LoadImageToWhiteboard is not checked,
            // and the image reaches the canvas only as an image command over the whiteboard
            // exchange.
            IsImageSelectorVisible = false;
            ImageItem image = (ImageItem)param;
            _jalveraClient.LoadImageToWhiteboard(image.Id);
        }

        bool DeleteImageCmdCanExecute(object param)
        {
            return param != null;
        }
        void DeleteImageCmdExecute(object param)
        {
            // The async callback deletes one image and then reloads thumbnails while staying on
            // the current page where possible. For example, with 16 images on 2 pages, deleting
            // the sixteenth leaves 1 page, so SelectedPage falls back to 1.
            _dialog.ShowDialog(TouchStringResources.DeleteImageTitle, TouchStringResources.DeleteImageMessage, TouchStringResources.Yes, TouchStringResources.No,
                               async result =>
                               {
                                   if (!result)
                                   {
                                       return;
                                   }

                                   ImageItem image = (ImageItem)param;
                                   _jalveraClient.DeleteImages(new List<string>() { image.Id });
                                   await GenerateThumbnails(SelectedPage);
                               });
        }

        /// <summary>
        /// Both lists are emptied first. Thumbnails are then fetched and decoded on the thread
        /// pool, and the code after the await continues on the caller's context. Startup calls this
        /// without awaiting, so thumbnails arrive after Startup has moved on.
        /// </summary>
        private async Task GenerateThumbnails(int page)
        {
            _originalImages.Clear();
            Images.Clear();

            _originalImages = await Task.Run(() =>
            {
                var images = new List<ImageItem>();
                var imageResponse = _jalveraClient.GetAllThumbnails();
                if (!imageResponse.Success)
                {
                    // A failed JALVERA gives an empty list, without the error dialog.
                    return new List<ImageItem>();
                }
                foreach (var imageData in imageResponse.Response)
                {
                    BitmapImage thumbnail = new BitmapImage();
                    thumbnail.BeginInit();
                    // Decoding at a width of 178 pixels keeps memory small and preserves the
                    // aspect ratio. Freeze is needed so a BitmapImage created on a pool thread can
                    // be used by the UI thread.
                    thumbnail.DecodePixelWidth = 178;
                    thumbnail.StreamSource = new MemoryStream(imageData.Data);
                    thumbnail.EndInit();
                    thumbnail.Freeze();
                    images.Add(new ImageItem()
                               {
                                   Id = imageData.Id,
                                   Data = thumbnail
                               });
                }
                return images;
            });

            // 15 thumbnails per page, rounded up. For example, 31 images give 3 pages. With no
            // images, Pages is empty and SelectedPage falls back to 1.
            int pages = (int)Math.Ceiling(_originalImages.Count / 15f);
            Pages = new ObservableCollection<int>();
            for (var i = 1; i <= pages; i++)
            {
                Pages.Add(i);
            }

            // The requested page is kept if it still exists, otherwise page 1. Either way, setting
            // SelectedPage rebuilds Images.
            if (pages >= page)
            {
                SelectedPage = page;
            }
            else
            {
                SelectedPage = 1;
            }
        }

        private void CreateImagePageView()
        {
            // Page 2, for example, skips 15 items and shows items 16 through 30; the last page may
            // hold fewer.
            Images = new ObservableCollection<ImageItem>(_originalImages.Skip((SelectedPage - 1) * 15).Take(15));
            CommandManager.InvalidateRequerySuggested();
        }

        void ShowSourceCmdExecute(object param)
        {
            // The parameter is a boxed Guid; the server toggles that input's visibility.
            Guid guidID = (Guid)param;
            Log.Info("Showing source with guid " + guidID);

            ExecuteAndCheckForError(() => _jalveraClient.ToggleInputVisibility(guidID));
        }

        void SourceReorderedCmdExecute(object param)
        {
            Log.Info("Reordering sources");
            Tuple<int, int> reorderData = (Tuple<int, int>)param;

            // The two tuple values are passed to SetLayerIndex in the order given.
            ExecuteAndCheckForError(() => _jalveraClient.SetLayerIndex(reorderData.Item1, reorderData.Item2));
        }
        void ToggleSourceAudioCmdExecute(object param)
        {
            Guid guidID = (Guid)param;
            Log.Info("Handling for guid " + guidID);
            ExecuteAndCheckForError(() => _jalveraClient.ToggleAudio(guidID));
        }

        void RemoveSourceCmdExecute(object param)
        {
            Guid guidID = (Guid)param;
            Log.Info("Handling for guid " + guidID);
            ExecuteAndCheckForError(() => _jalveraClient.ForceDisconnect(guidID));
        }

        private void FanoutClient_InputStatusReceived(List<QuatezaInputInfo> inputs)
        {
            _syncContext.Send(x =>
            {
                // The source list is refreshed first. Then each rectangle with a matching Guid
                // gets the new status and diagnostics; rectangles for inputs missing from this
                // list keep their previous status.
                UpdateSources(inputs);
                IsSourceMenuVisible = false;
                foreach (var input in inputs)
                {
                    var sourceRect = SourceRectangles.FirstOrDefault(sr => sr.Guid == input.InputID);
                    if (sourceRect != null)
                    {
                        sourceRect.Status = input.Status;
                        sourceRect.ShowStatusDetail = _showSourceStatusDetail;
                        sourceRect.SetStatusDetail(input.DiagInfo);
                        Log.Trace("Update input status: {0} {1}", input.InputID, sourceRect.StatusDetail);
                    }
                }
            }, null);
        }

        private void FanoutClient_InputImageThumbnailAvailableReceived(InputImageThumbnailAvailableArgs args)
        {
            // Thumbnails for unknown inputs are ignored. The image is decoded on the dispatcher
            // and assigned to the matching wrapper.
            _syncContext.Send(x =>
            {
                var source = Sources.FirstOrDefault(w => w.InputInfo.InputID == args.InputID);
                if (source != null)
                {
                    BitmapImage thumbnail = new BitmapImage();
                    thumbnail.BeginInit();
                    thumbnail.StreamSource = new MemoryStream(args.JpegImage);
                    thumbnail.EndInit();
                    source.Thumbnail = thumbnail;
                }
            }, null);
        }

        private void FanoutClient_OutputCountReceived(int outputCount)
        {
            _syncContext.Send(x =>
            {
                _currentOutputCount = outputCount;
                UpdateIsSourceOneDuplicationEnabled();
            }, null);
        }

        private void FanoutClient_DuplicationStateChangedReceived(bool singleSource)
        {
            _syncContext.Send(x =>
                {
                    // Writes the field directly, bypassing the setter, which would send another
                    // SetSingleSource request, and then announces the change.
                    _isSourceOneDuplicated = singleSource;
                    OnPropertyChanged("IsSourceOneDuplicated");
                }, null); 
        }

        /// <summary>
        /// Reconciles the five slots with the server's list, and a null list is ignored. First,
        /// wrappers whose id is absent are removed, which includes the empty fillers. Then
        /// survivors are updated, new inputs are appended with at most five kept, the list is
        /// sorted, the first entry becomes current, and fillers pad it back to five. For example,
        /// [A, four fillers] and inputs {A, B} become A, B and three fillers.
        /// </summary>
        private void UpdateSources(List<QuatezaInputInfo> inputs)
        {
            Log.Debug("Updating sources.");

            if (inputs != null)
            {
                
                if (Properties.Settings.Default.AnnotationHintCount > 0)
                {
                    // The hint turns on only when the hint count setting is positive, no non-empty
                    // source is shown yet, and the server reports at least one input.
                    if (Sources.Count(x => !x.IsEmpty) == 0 && inputs.Count >= 1)
                    {
                        IsAnnotationHintEnabled = true;
                    }
                }

                // Remove any inputs not in _inputs
                var toRemove = Sources.Where(source => inputs.All(input => input.InputID != source.InputInfo.InputID)).ToList();
                foreach (var deadInput in toRemove)
                {
                    Sources.Remove(deadInput);
                }

                // Update existing inputs not in new list, add new inputs not in existing list
                foreach (QuatezaInputInfoWrapper source in Sources)
                {
                    // Find the input with the same guid and update
                    source.Update(inputs.FirstOrDefault(input => input.InputID == source.InputInfo.InputID));
                }

                foreach (QuatezaInputInfo input in inputs)
                {
                    if (Sources.FirstOrDefault(source => source.InputInfo.InputID == input.InputID) == null)
                    {
                        //If there are 5 sources we need to remove one and add the new source
                        if (Sources.Count == 5)
                        {
                            Sources.RemoveAt(4);
                        }
                        Sources.Add(new QuatezaInputInfoWrapper(input));
                    }
                }

                // When only fillers remain, CurrentSource is null, which disables the
                // current-source commands.
                if (Sources.Count(x => !x.IsEmpty) > 0)
                {
                    Sources.BubbleSort();
                    CurrentSource = Sources.First();
                }
                else
                {
                    CurrentSource = null;
                }

                //Fill to 5 sources
                int numberNeeded = Sources.Count;
                for (int fillerCount = 0; fillerCount < 5 - numberNeeded; fillerCount++)
                {
                    Sources.Add(new QuatezaInputInfoWrapper(new QuatezaInputInfo { InputID = Guid.Empty }));
                }

                UpdateIsSourceOneDuplicationEnabled();
                CommandManager.InvalidateRequerySuggested();
            }
        }

        void UpdateIsSourceOneDuplicationEnabled()
        {
            // Duplication is offered only with two or more outputs.
            IsSourceOneDuplicationEnabled = _currentOutputCount > 1 ? true : false;
        }

        bool DuplicateSourceCmdCanExecute(object param)
        {
            return IsSourceOneDuplicationEnabled;
        }
        void DuplicateSourceCmdExecute(object param)
        {
            Log.Info("Toggling duplicate source");
            ExecuteAndCheckForError(() => _jalveraClient.SetSingleSource(!_isSourceOneDuplicated));
        }

        bool RotateSourcesCmdCanExecute(object param)
        {
            //We want to be able to rotate the layers even when whiteboard or snapshot is visible so we just check to make sure that there is more than one visible source
            return Sources.Count(x => !x.IsEmpty && x.InputInfo.IsVisible) > 1;
        }
        void RotateSourcesCmdExecute(object param)
        {
            Log.Info("Rotating layers");
            ExecuteAndCheckForError(_jalveraClient.RotateLayers);
        }

        bool ToggleAudioCmdCanExecute(object param)
        {
            // Requires a current source that reports audio support.
            return CurrentSource != null && CurrentSource.InputInfo.SupportsAudio;
        }
        void ToggleAudioCmdExecute(object param)
        {
            Log.Info("Toggling audio");

            if (CurrentSource != null)
            {
                Log.Trace("Handling");
                ExecuteAndCheckForError(() => _jalveraClient.ToggleAudio(CurrentSource.InputInfo.InputID));
            }
            else
            {
                Log.Warn("Not Handling. CurrentSource is null.");
            }
        }

        bool RemoveCurrentSourceCmdCanExecute(object param)
        {
            return CurrentSource != null;
        }
        /// <summary>
        /// Forces the server to disconnect the current source; the source list updates through the
        /// later InputStatusChanged message.
        /// </summary>
        void RemoveCurrentSourceCmdExecute(object param)
        {
            if (CurrentSource != null)
            {
                Log.Info("Removing input " + CurrentSource.InputInfo.InputID);
                ExecuteAndCheckForError(() => _jalveraClient.ForceDisconnect(CurrentSource.InputInfo.InputID));
            }
            else
            {
                Log.Warn("Not Handling. CurrentSource is null.");
            }
        }

        private void FanoutClient_InputsMovedReceived(List<Tuple<Guid, Rectangle>> inputs)
        {
            _syncContext.Send(x =>
            {
                UpdateSourceRects(inputs);
                IsSourceMenuVisible = false;
            }, null);
        }

        /// <summary>
        /// Input rectangles span both screens side by side. The A screen keeps rectangles starting
        /// left of ScreenResolution.Width, unchanged. The other screen keeps those starting at or
        /// beyond it, shifted left. For example, with a width of 1920, X = 2000 becomes 80 on the B
        /// canvas.
        /// </summary>
        private void UpdateSourceRects(List<Tuple<Guid, Rectangle>> inputs)
        {
            SourceRectangles.Clear();
            bool isPrimary = App.Primary == PrimaryDisplay.APlaneRight;
            foreach (var input in inputs)
            {
                bool okToAdd = false;
                int x = input.Item2.X; // need to adjust layer location based on output being displayed
                // If we are primary, and the input is on A, use it.  If we are on B, use it iff the x starts in B
                if (!isPrimary)
                {
                    if (input.Item2.X >= App.ScreenResolution.Width)
                    {
                        x -= (int) App.ScreenResolution.Width; // shift from full screen to B canvas relative
                        okToAdd = true;
                    }
                }
                okToAdd |= isPrimary && input.Item2.X < App.ScreenResolution.Width;

                if (okToAdd)
                {
                    SourceRectangles.Add(MakeSourceStatusVM(input.Item1, x, input.Item2.Y, input.Item2.Width, input.Item2.Height));
                }
            }
        }

        /// <summary>
        /// Inputs not found in _sources get Unknown status, no diagnostics and layer index 0.
        /// </summary>
        SourceStatusVM MakeSourceStatusVM(Guid guid, int x, int y, int width, int height)
        {
            var rect = new Rect(x, y, width, height);
            var source = _sources.FirstOrDefault(s => s.InputInfo.InputID == guid);
            var status = CurrentInputStatus.Unknown;
            string[] diagInfo = null;
            int layerIndex = 0;
            if (source != null)
            {
                status = source.InputInfo.Status;
                diagInfo = source.InputInfo.DiagInfo;
                layerIndex = source.InputInfo.LayerIndex;
            }
            return new SourceStatusVM(guid, layerIndex, status, _showSourceStatusDetail, diagInfo, rect);
        }

        #region Whiteboard fanout clients

        /// <summary>
        /// Only constructs the pair; it neither stops the previous clients nor starts the new ones.
        /// Callers stop the old pair with ShutdownWhiteboard before calling this, and start the new
        /// one with StartupWhiteboard after.
        /// </summary>
        void UpdateWhiteboardFanoutClients(ConnectionInfo connectionInfo, bool throwExceptionOnCommunicationError)
        {
            _whiteboardSender = new WhiteBoardExchangeSender(connectionInfo, _modelFactory, throwExceptionOnCommunicationError);
            _whiteboardClient = new WhiteBoardExchangeClient(connectionInfo, _modelFactory, _queueingConsumerFactory, throwExceptionOnCommunicationError);
        }

        /// <summary>
        /// The caller owns the returned client and decides when to dispose it.
        /// </summary>
        JALVERAClient MakeJalveraClient(ConnectionInfo connectionInfo)
        {
            return new JALVERAClient(connectionInfo, _modelFactory, _queueingConsumerFactory);
        }

        #endregion

        #region Meeting Management

        void ToggleMeetingManagerCmdExecute(object param)
        {
            IsMenuVisible = false;

            // Opening or closing always ends presenter choosing and member editing and removes the
            // temporary host entry.
            IsMeetingManagerVisible = !IsMeetingManagerVisible;

            IsChoosingPresenter = false;
            IsEditingMembers = false;
            RemoveTempHostSite();
        }

        #region Server Requests/Responses

        void StartEndMeetingCmdExecute(object param)
        {
            // Inside a meeting, a host gets the end-meeting prompt and any other role gets the
            // leave prompt. Both send EndMeeting and close the manager when confirmed.
            if (IsMeetingInProgress)
            {
                if (CurrentRole == MeetingRole.Host)
                {
                    _dialog.ShowDialog(TouchStringResources.EndMeetingTitle, TouchStringResources.EndMeetingMessage, TouchStringResources.Yes, TouchStringResources.No,
                                result =>
                                {
                                    if (result)
                                    {
                                        ExecuteAndCheckForError(_jalveraClient.EndMeeting);
                                        IsMeetingManagerVisible = false;
                                    }
                                });
                }
                else
                {
                    _dialog.ShowDialog(TouchStringResources.LeaveMeetingTitle, TouchStringResources.LeaveMeetingMessage, TouchStringResources.Yes, TouchStringResources.No,
                                result =>
                                {
                                    if (result)
                                    {
                                        ExecuteAndCheckForError(_jalveraClient.EndMeeting);
                                        IsMeetingManagerVisible = false;
                                    }
                                });
                }   
            }
            else
            {
                // Outside a meeting, every selected site is invited. ToList captures the selection
                // before ResetSiteSelections clears it below.
                var meetingRequests = _remoteSites.Where(x => x.IsSelected).ToList();

                ExecuteAndCheckForError(() => _jalveraClient.StartMeeting(meetingRequests));
            }

            ResetSiteSelections();
        }

        private void AcceptMeetingRequestCmdExecute(object param)
        {
            MeetingRequest request = (MeetingRequest)param;

            ExecuteAndCheckForError(() => _jalveraClient.AnswerMeetingRequest(request.ID, true));
            // Accepting closes the meeting manager; declining leaves it open for other requests.
            IsMeetingManagerVisible = false;
        }

        void DeclineMeetingRequestCmdExecute(object param)
        {
            MeetingRequest request = (MeetingRequest)param;

            ExecuteAndCheckForError(() => _jalveraClient.AnswerMeetingRequest(request.ID, false));
        }

        void ChangePresenterCmdExecute(object param)
        {
            // The host adds a temporary entry for this unit with Guid.Empty. The handler is hooked
            // before IsSelected is set, so SelectedSiteCount counts it. The entry is preselected
            // when nobody else presents; otherwise the current presenter's site is preselected by
            // IP.
            if (CurrentRole == MeetingRole.Host) // want to take control
            {
                RemoteSite currentSite = new RemoteSite { ID = Guid.Empty, Name = InfoPaneVM.IxrinixName };
                currentSite.PropertyChanged += Site_PropertyChanged;

                currentSite.IsSelected = !MeetingMembers.Any(x => x.CurrentMeetingRole == MeetingRole.RequestedPresenter);

                _remoteSites.Insert(0, currentSite);

                // Shows only sites whose IP matches an accepted member. The temporary Guid.Empty
                // entry shows only while at least one member has accepted.
                RemoteSitesView.Filter = obj =>
                {
                    RemoteSite site = (RemoteSite)obj;

                    return MeetingMembers.Any(x => (x.IpAddress() == site.IPAddressString || site.ID == Guid.Empty) && x.Status == MeetingRequestResponse.Accepted);
                };

                if (!currentSite.IsSelected)
                {
                    foreach (var site in _remoteSites)
                    {
                        if (MeetingMembers.Any(x => x.IpAddress() == site.IPAddressString && x.CurrentMeetingRole == MeetingRole.RequestedPresenter))
                        {
                            site.IsSelected = true;
                            break;
                        }
                    }
                }

                RemoteSitesView.Refresh();

                IsChoosingPresenter = !IsChoosingPresenter;
            }
            else if (CurrentRole == MeetingRole.RequestedPresenter)// cancel sharing
            {
                // A presenting non-host is asked to confirm before CancelSharing; any other role
                // is asked to confirm a RequestHostPull.
                _dialog.ShowDialog(TouchStringResources.StopPresentingTitle, TouchStringResources.StopPresentingMessage, TouchStringResources.Yes, TouchStringResources.No,
                                result =>
                                {
                                    if (result)
                                    {
                                        ExecuteAndCheckForError(() => _jalveraClient.CancelSharing());
                                    }
                                });
            }
            else
            {
                _dialog.ShowDialog(TouchStringResources.RequestPresentTitle, TouchStringResources.RequestPresentMessage, TouchStringResources.Yes, TouchStringResources.No,
                                result =>
                                {
                                    if (result)
                                    {
                                        ExecuteAndCheckForError(_jalveraClient.RequestHostPull);
                                    }
                                });
            }
        }

        bool ChangePresenterCmdCanExecute(object param)
        {
            return _isChangingPresenterAllowed;
        }

        void AddRemoveMembersCmdExecute(object param)
        {
            // Sites whose IP matches an accepted or pending member are preselected, so the editor
            // opens with the current roster checked.
            foreach (var site in _remoteSites)
            {
                if (MeetingMembers.Any(x => x.IpAddress() == site.IPAddressString && (x.Status == MeetingRequestResponse.Accepted || x.Status == MeetingRequestResponse.Pending)))
                {
                    site.IsSelected = true;
                }
            }

            IsEditingMembers = !IsEditingMembers;
        }

        void AcceptMeetingChangeCmdExecute(object param)
        {
            if (IsChoosingPresenter)
            {
                // The first selected site wins. The Guid.Empty temporary entry means this unit,
                // which sends CancelSharing; any other site is pushed as presenter by id.
                var newPresenter = _remoteSites.FirstOrDefault(x => x.IsSelected);

                if (newPresenter != null)
                {
                    if (newPresenter.ID == Guid.Empty)
                    {
                        ExecuteAndCheckForError(() => _jalveraClient.CancelSharing());
                    }
                    else
                    {
                        ExecuteAndCheckForError(() => _jalveraClient.RequestHostPush(newPresenter.ID));
                    }
                }
            }
            else if (IsEditingMembers)
            {
                // Members are matched by MemberID against the site id here, not by IP. A selected
                // site whose member has not accepted goes in both lists, a selected non-member is
                // added, and an unselected member is removed. For example, selected B pending,
                // selected C new and unselected D member give add [B, C] and remove [B, D].
                List<Guid> addList = new List<Guid>();
                List<Guid> removeList = new List<Guid>();

                foreach (var site in _remoteSites.Where(x => x.IsSelected))
                {
                    var member = _meetingMembers.FirstOrDefault(x => x.MemberID == site.ID);

                    if (member != null)
                    {
                        if (member.Status != MeetingRequestResponse.Accepted)
                        {
                            addList.Add(site.ID);
                            removeList.Add(site.ID);
                        }
                    }
                    else
                    {
                        addList.Add(site.ID);
                    }
                }

                foreach (var site in _remoteSites.Where(x => !x.IsSelected))
                {
                    if (_meetingMembers.Any(x => x.MemberID == site.ID))
                    {
                        removeList.Add(site.ID);
                    }
                }

                Log.Debug("Executing ManageMeeting.");
                // Called directly rather than through ExecuteAndCheckForError, so no generic error
                // dialog or shutdown occurs. Only the roster-blocked-by-presenter error shows a
                // dialog; other errors are only logged.
                var response = _jalveraClient.ManageMeeting(addList, removeList);
                if (response != null && !String.IsNullOrEmpty(response.ErrorMessage))
                {
                    Log.Debug(String.Format("Received error response: {0}", response.ErrorMessage));

                    if (response.ErrorMessage == "cantChangeMeetingRosterBecauseOfPresenter")
                    {
                        _dialog.ShowDialog(TouchStringResources.InvalidSelectionTitle, TouchStringResources.cantChangeMeetingRosterBecauseOfPresenter, TouchStringResources.OK, String.Empty);
                    }
                }
            }

            ResetMeetingMenu();
        }

        void CancelMeetingChangeCmdExecute(object param)
        {
            ResetMeetingMenu();
        }

        #endregion Server Requests/Responses

        #region Helper Methods

        void ResetMeetingMenu()
        {
            // Selections are cleared before the temporary entry is removed, so its deselection
            // still reaches Site_PropertyChanged and SelectedSiteCount stays balanced.
            ResetSiteSelections();
            RemoveTempHostSite();

            IsChoosingPresenter = false;
            IsEditingMembers = false;

            // A null filter shows every site again.
            RemoteSitesView.Filter = null;
        }

        void ResetSiteSelections()
        {
            foreach (var site in _remoteSites)
            {
                site.IsSelected = false;
            }
        }

        /// <summary>
        /// Unhooks the Guid.Empty entry before removing it, so the list does not keep a
        /// subscription to a site it no longer holds.
        /// </summary>
        void RemoveTempHostSite()
        {
            var temp = _remoteSites.FirstOrDefault(x => x.ID == Guid.Empty);

            if (temp != null)
            {
                temp.PropertyChanged -= Site_PropertyChanged;
                _remoteSites.Remove(temp);
            }
        }

        void UpdateMeetingState(MeetingRole role)
        {
            // Members are fetched only when a role is active, and CurrentRole is assigned last, so
            // IsPresenting is announced after MeetingMembers is current.
            if (role == MeetingRole.None)
            {
                IsMeetingInProgress = false;
            }
            else
            {
                IsMeetingInProgress = true;

                UpdateMeetingMembers();
            }

            CurrentRole = role;
        }

        void UpdateMeetingRequests()
        {
            var meetingRequestResponse = ExecuteAndCheckForError(_jalveraClient.GetCurrentMeetingRequests);
            if (meetingRequestResponse.Response != null)
            {
                // The whole collection is replaced; a null response keeps the previous requests.
                MeetingRequests = new ObservableCollection<MeetingRequest>(meetingRequestResponse.Response);
            }
        }

        void UpdateMeetingMembers()
        {
            var meetingMemberResponse = ExecuteAndCheckForError(_jalveraClient.GetMeetingMembers);
            if (meetingMemberResponse.Response != null)
            {
                MeetingMembers = new ObservableCollection<MeetingMember>(meetingMemberResponse.Response);
            }

            // Raised even when the fetch failed, because IsPresenting depends on MeetingMembers as
            // well as the role.
            OnPropertyChanged("IsPresenting");
        }

        /// <summary>
        /// Unhooks the old sites. Each new site inherits IsSelected from the old entry with the
        /// same ID, and is hooked only after that assignment, so the carried-over selection is not
        /// counted again. The list and view are then replaced, which drops the temporary host entry
        /// and any filter.
        /// </summary>
        void UpdateAddressBook(List<RemoteSite> newSites)
        {
            // Remove Handler
            foreach (var site in _remoteSites)
            {
                site.PropertyChanged -= Site_PropertyChanged;
            }

            foreach (var site in newSites)
            {
                var existingSite = _remoteSites.FirstOrDefault(x => x.ID == site.ID);

                site.IsSelected = existingSite != null ? existingSite.IsSelected : false;

                site.PropertyChanged += Site_PropertyChanged;
            }

            _remoteSites = new List<RemoteSite>(newSites);

            RemoteSitesView = new ListCollectionView(_remoteSites);
        }

        /// <summary>
        /// Keeps SelectedSiteCount in step with selections. While choosing a presenter, a second
        /// selection deselects every other site. For example, with A selected, selecting B gives a
        /// count of 2; the loop deselects A, and that nested call brings the count back to 1
        /// without looping again.
        /// </summary>
        void Site_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            RemoteSite site = (RemoteSite)sender;

            if (e.PropertyName == "IsSelected")
            {
                if (site.IsSelected)
                {
                    SelectedSiteCount++;
                }
                else
                {
                    SelectedSiteCount--;
                }
            }

            if (IsChoosingPresenter && SelectedSiteCount > 1) // only one site can be selected
            {
                foreach (var remoteSite in _remoteSites)
                {
                    if (remoteSite != site && remoteSite.IsSelected)
                    {
                        remoteSite.IsSelected = false;
                    }
                }
            }
        }

        #endregion Helper Methods

        #region Client JALVERA Handlers

        void FanoutClient_MeetingMemberUpdateReceived(List<MeetingMember> members)
        {
            _syncContext.Send(x =>
            {
                // Replaced on the dispatcher, then IsPresenting is raised because it reads the
                // member roles.
                MeetingMembers = new ObservableCollection<MeetingMember>(members);

                OnPropertyChanged("IsPresenting");
            }, null);
        }

        void FanoutClient_MeetingRoleChangedReceived(MeetingRoleArgs newRole)
        {
            _syncContext.Send(x =>
            {
                // The role arrives as a numeric id and is cast to MeetingRole; UpdateMeetingState
                // then refreshes members when needed.
                UpdateMeetingState((MeetingRole)newRole.RoleTypeID);
            }, null);
        }

        private void FanoutClient_MeetingRequestsUpdate(List<MeetingRequest> requests)
        {
            _syncContext.Send(x =>
            {
                MeetingRequests = new ObservableCollection<MeetingRequest>(requests);
            }, null);
        }

        private void FanoutClient_ServiceModeEntered()
        {
            _syncContext.Send(x =>
            {
                // Service mode is entered from the server side only; nothing here leaves it.
                InServiceMode = true;
            }, null);
        }

        private void FanoutClient_NoMultisiteLicenseReceived(NoMultiSiteLicenseArgs args)
        {
            _syncContext.Send(x =>
            {
                IsMenuVisible = false;

                // The menu closes and a dialog naming the site as "name-IP" is shown for 10
                // seconds.
                _dialog.ShowTimedDialog(TimeSpan.FromSeconds(10), TouchStringResources.MeetingNoLicenseTitle, String.Format(TouchStringResources.MeetingNoLicenseMessage, string.Format("{0}-{1}", args.Name, args.IPAddress)), TouchStringResources.OK, String.Empty);
            }, null);
        }

        void FanoutClient_ConnectedClientsChangedReceived(ConnectedClientsChangedIxrinixExchangeMessage.Args args)
        {
            _syncContext.Send(x =>
            {
                // The permission is stored before the requery so ChangePresenterCommand
                // re-evaluates with the new value.
                _isChangingPresenterAllowed = args.IsChangingPresenterAllowed;
                CommandManager.InvalidateRequerySuggested();
                MeetingMembers = new ObservableCollection<MeetingMember>(args.Members);
                OnPropertyChanged("IsPresenting");
            }, null);
        }
        #endregion Client JALVERA Handlers

        private void FanoutClient_RemoteSiteListChanged(List<RemoteSite> sites)
        {
            _syncContext.Send(x =>
            {
                // The address book is rebuilt on the dispatcher, keeping the selections of sites
                // whose ID is still present.
                UpdateAddressBook(sites);
            }, null);
        }

        #region Security Methods

        void ToggleSecureSessionCmdExecute(object param)
        {
            // Starting returns the session password, which is shown in the info pane and made
            // visible on the primary output. Ending clears the password. Either change applies
            // only when the call succeeds.
            if (!IsSecure)
            {
                var startResponse = ExecuteAndCheckForError(_jalveraClient.StartSecureSession);

                if (startResponse.Success)
                {
                    InfoPaneVM.SecurePassword = startResponse.Response;
                    IsSecure = true;
                    InfoPaneVM.IsIxrinixInfoVisibleOnPrimary = true;
                }
            }
            else
            {
                var endResponse = ExecuteAndCheckForError(() => _jalveraClient.EndSecureSession());

                if (endResponse.Success)
                {
                   IsSecure = false;
                   InfoPaneVM.SecurePassword = string.Empty;
                }
            }
        }

        void SetInfoVisibility(bool primary, bool secondary)
        {
            Log.Debug("Setting Info Visibility: Primary: {0} Secondary: {1}", primary, secondary);
            // With fewer than two outputs, a request to show the info on the secondary output is
            // redirected to the primary. For example, (false, true) with one output becomes (true,
            // false).
            if (secondary && App.OutputCount < 2)
            {
                Log.Debug("Told to set Info Visibility on Secondary, but don't have two outputs. Only showing Info on Primary.");
                primary = true;
                secondary = false;
            }
            InfoPaneVM.IsIxrinixInfoVisibleOnPrimary = primary;
            InfoPaneVM.IsIxrinixInfoVisibleOnSecondary = secondary;
        }

        void ToggleShowSessionPasswordCmdExecute(object param)
        {
            bool primary = InfoPaneVM.IsIxrinixInfoVisibleOnPrimary, secondary = InfoPaneVM.IsIxrinixInfoVisibleOnSecondary;

            // With two outputs each press steps through: hidden → primary → secondary → both →
            // hidden. With one output only the primary flag flips.
            if (App.OutputCount == 2)
            {
                if (!primary && !secondary)
                {
                    SetInfoVisibility(true, false);
                }
                else if (primary && !secondary)
                {
                    SetInfoVisibility(false, true);
                }
                else if (!primary && secondary)
                {
                    SetInfoVisibility(true, true);
                }
                else
                {
                    SetInfoVisibility(false, false);
                }
            }
            else
            {
                SetInfoVisibility(!primary, secondary);
            }
        }

        void FanoutClient_SecureSessionStateChanged(SecureSessionStateChangedArgs args)
        {
            // Runs on the calling thread without _syncContext. Secured decrypts and shows the
            // session password. The four listed failure or in-progress states clear security, and
            // any other reason changes nothing.
            switch (args.Reason)
            {
                case SecuritySessionState.Secured:
                    IsSecure = true;
                    InfoPaneVM.SecurePassword = _encryption.Decrypt(args.EncryptedPassword, null, null);
                    break;
                case SecuritySessionState.The64CharacterLimitForThePasswordToShareWasExceeded:
                case SecuritySessionState.NoHostPasswordSetYet:
                case SecuritySessionState.InvalidPasswordTryAgain:
                case SecuritySessionState.InProgress:
                    IsSecure = false;
                    InfoPaneVM.SecurePassword = string.Empty;
                    break;
                default:
                    break;
            }
        }

        void FanoutClient_SecuritySettingsChanged(SecuritySettings args)
        {
            // A secure meeting shows the persistent password when security is permanent, otherwise
            // the per-session one; a non-secure meeting clears the password.
            if (args.IsMeetingSecure)
            {
                IsSecure = true;
                if (args.IsForeverSecure)
                {
                    InfoPaneVM.SecurePassword = _encryption.Decrypt(args.PersistentPassword, null, null);
                }
                else
                {
                    InfoPaneVM.SecurePassword = _encryption.Decrypt(args.SecurePassword, null, null);
                }
            }
            else
            {
                IsSecure = false;
                InfoPaneVM.SecurePassword = string.Empty;
            }
        }

        #endregion Security Methods

        #endregion Meeting Management

        private void FanoutClient_WifiSignalStrength(CalrevelWifiSignalStrength signal)
        {
            _syncContext.Send(x =>
            {
                // The signal strength is shown as text on the shared info pane instance.
                InfoPaneViewModel.Instance.WifiSignalStrength = signal.SignalStrength.ToString();
            }, null);
        }

        private void FanoutClient_WapCapacityChanged(WapCapacity wapCapacity)
        {
            _syncContext.Send(x =>
            {
                // Only Full counts as full; any other capacity value clears the flag.
                IsWapFull = wapCapacity == WapCapacity.Full;
            }, null);
        }
    }
}
