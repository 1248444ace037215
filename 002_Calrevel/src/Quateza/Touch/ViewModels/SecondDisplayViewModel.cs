/*
 * Keeps the rectangles for the inputs that lie on the private display and the presenter's
 * commands, which it forwards to the JALVERA client. Startup registers the fanout listeners and
 * starts the fanout client. It then reads a snapshot of application status, input locations and
 * inputs from JALVERA and builds the rectangles from it. The move, status and node-settings
 * handlers run their work on the dispatcher captured in the constructor. The output-count and
 * whiteboard handlers only write a field and ask WPF to re-query command state. Handlers,
 * rectangle building and can-execute checks share the _sources list, which is replaced as a whole
 * and never edited in place.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;

using System.Windows;
using System.Windows.Input;

using FENVAVEL.Logging;
using Fix.Jalvera.Quateza;
using Fix.Jalvera.Quateza.Common;

using Calrevel.Common;

using Calrevel.Quateza.Touch;
using Calrevel.Quateza.Touch.DataObjects;
using Calrevel.Quateza.Touch.Properties;

using Calrevel.Messaging.IxrinixExchange;
using Calrevel.Messaging.IxrinixExchange.Message;

using Point = System.Windows.Point;
using Size = System.Windows.Size;
using System.Drawing;

using ConejoCore;
using Tuple = System.Tuple;

namespace Calrevel.Quateza.Touch.ViewModels
{
	/// <summary>
	/// Tracks where each input sits on the private display and sends the presenter's commands over
	/// JALVERA. Fanout messages update it once Startup has run.
	/// </summary>
	public class SecondDisplayViewModel : ViewModelBase
	{
		private static readonly TraceQueue Log = new TraceQueue( MethodBase.GetCurrentMethod( ).DeclaringType.FullName );
		private readonly System.Windows.Threading.DispatcherSynchronizationContext _syncContext;

		private readonly JALVERAClient _jalveraClient;
		private readonly IxrinixExchangeClient _fanoutClient;
		private int _currentOutputCount;
		private bool _isWhiteboardVisible;
		private bool _showSourceStatusDetail = false;

		private List<QuatezaInputInfo> _sources;
		private Guid _currentSourceId;
		private QuatezaInputInfoWrapper _currentSource;
		private bool _isDuplicationEnabled;
		private bool _isSourceMenuVisible;
		private double _viewScale;
		private InfoPaneViewModel _infoPaneVM;

		public SecondDisplayViewModel(Size size, JALVERAClient jalveraClient, IxrinixExchangeClient ixrinixExchangeClient)
		{
			// Send later runs work on the dispatcher of the thread that builds this object, so it
			// must be built on the UI thread. In the scale that follows, size.Height is a double,
			// so a 720-pixel display with UserInterfaceScale 1 gets 720/1080 ≈ 0.667. Any other
			// setting is used as is, whatever the height.
			_syncContext = new System.Windows.Threading.DispatcherSynchronizationContext(System.Windows.Threading.Dispatcher.CurrentDispatcher);

			// Set the view scale.
			//	From the docs: _SystemParameters.PrimaryScreenHeight Gets the height of the primary display monitor in pixels._
			//	But we'd rather draw to the private monitor, so we need to scale the viewport image based
			//	on the size of the private display.
			// Scaling is based on hi-res image.  If we are showing it on a Lo-Res just allow it to use the scale it has
			if (size.Height < 1080 && Settings.Default.UserInterfaceScale == 1)
				ViewScale = size.Height/1080;
			else
				ViewScale = Settings.Default.UserInterfaceScale;
			
			InfoPaneVM = InfoPaneViewModel.Instance;

			_jalveraClient = jalveraClient;
			_fanoutClient = ixrinixExchangeClient;

			// Starting with an empty list lets RotateSourcesCmdCanExecute and MakeSourceStatusVM
			// run before Startup has loaded any inputs.
			_sources = new List<QuatezaInputInfo>();
			
			SourceRectangles = new ObservableCollection<SourceStatusVM>();
			// Only the duplicate and rotate commands have can-execute checks. Toggle-audio and
			// remove are always enabled and do nothing when CurrentSource is null.
			DuplicateCurrentSourceCommand = new RelayCommand( DuplicateSourceCmdExecute, DuplicateSourceCmdCanExecute );
			RotateSourcesCommand = new RelayCommand( RotateSourcesCmdExecute, RotateSourcesCmdCanExecute );
			ToggleCurrentSourceAudioCommand = new RelayCommand( ToggleAudioCmdExecute );
			RemoveCurrentSourceCommand = new RelayCommand( RemoveCurrentSourceCmdExecute );
		}

		public Guid CurrentSourceID
		{
			get
			{
				return _currentSourceId;
			}
			set
			{
				_currentSourceId = value;
				
				// The lookup uses whatever _sources holds at this moment. An unknown ID sets
				// CurrentSource to null, and no change is raised for CurrentSourceID itself.
				QuatezaInputInfo srcInfo = _sources.FirstOrDefault(input => input.InputID == _currentSourceId);
				// The wrapper is built once per set. Later status messages replace _sources but
				// never refresh CurrentSource.
				CurrentSource = srcInfo != null ? new QuatezaInputInfoWrapper(srcInfo) : null;
			}
		}

		public QuatezaInputInfoWrapper CurrentSource
		{
			get
			{
				return _currentSource;
			}
			set
			{
				_currentSource = value;
				OnPropertyChanged("CurrentSource");
			}
		}

		public bool IsDuplicationEnabled
		{
			get
			{
				return _isDuplicationEnabled;
			}
			set
			{
				if (_isDuplicationEnabled != value)
				{
					_isDuplicationEnabled = value;
					OnPropertyChanged("IsDuplicationEnabled");
				}
			}
		}

		public bool IsSourceMenuVisible
		{
			get
			{
				return _isSourceMenuVisible;
			}
			set
			{
				if (_isSourceMenuVisible != value)
				{
					_isSourceMenuVisible = value;
					OnPropertyChanged("IsSourceMenuVisible");
				}
			}
		}

		public double ViewScale
		{
			get
			{
				return _viewScale;
			}
			set
			{
				if (_viewScale != value)
				{
					_viewScale = value;
					OnPropertyChanged("ViewScale");
				}
			}
		}

		public InfoPaneViewModel InfoPaneVM
		{
			get
			{
				return _infoPaneVM;
			}
			set
			{
				if (_infoPaneVM != value)
				{
					_infoPaneVM = value;
					OnPropertyChanged("InfoPaneVM");
				}
			}
		}
		
		public ObservableCollection<SourceStatusVM> SourceRectangles
		{
			get;
			private set;
		}

		public RelayCommand DuplicateCurrentSourceCommand
		{
			get;
			set;
		}

		public RelayCommand RotateSourcesCommand
		{
			get;
			set;
		}

		public RelayCommand ToggleCurrentSourceAudioCommand
		{
			get;
			set;
		}

		public RelayCommand RemoveCurrentSourceCommand
		{
			get;
			set;
		}

		private void FanoutClient_InputStatusReceived(List<QuatezaInputInfo> inputs)
		{
			// Send blocks the fanout thread until the delegate has run on the dispatcher. Inputs
			// without a rectangle are ignored, and rectangles missing from the message keep their
			// old status.
			_syncContext.Send((x) =>
			{
				_sources = inputs;
				IsSourceMenuVisible = false;
				foreach (var input in inputs)
				{
					var sourceRect = SourceRectangles.FirstOrDefault(sr => sr.Guid == input.InputID);
					if (sourceRect != null)
					{
						sourceRect.Status = input.Status;
						// Detail visibility uses the latest node setting, so a settings change
						// takes effect on existing rectangles only here or on a rebuild.
						sourceRect.ShowStatusDetail = _showSourceStatusDetail;
						sourceRect.SetStatusDetail(input.DiagInfo);
						Log.Trace("Update input status: {0} {1}", sourceRect.Guid, sourceRect.StatusDetail);
					}
				}
			}, null);
		}

		private void FanoutClient_InputsMovedReceived(List<Tuple<Guid, Rectangle>> inputs)
		{
			_syncContext.Send((x) =>
			{
				// Moves rebuild every rectangle rather than adjusting the existing ones.
				UpdateSourceRects(inputs);
				IsSourceMenuVisible = false;
			}, null);
		}
		
		/// <summary>
		/// Only each rectangle's left edge decides which display it belongs to. With width 1920 and
		/// the primary on the right, X 2000 is kept at X 80 and X 100 is dropped. Otherwise X 100
		/// is kept unchanged and X 2000 is dropped.
		/// </summary>
		private void UpdateSourceRects(IEnumerable<Tuple<Guid, Rectangle>> inputs)
		{
			SourceRectangles.Clear();

			bool primaryIsRight = App.Primary == PrimaryDisplay.Right;

			foreach (var input in inputs)
			{
				bool okToAdd = false;

				var rectFinalX = input.Item2.X;

				if (primaryIsRight)
				{
					if (input.Item2.X >= App.ScreenResolution.Width)
					{
						rectFinalX = rectFinalX - (int)App.ScreenResolution.Width;
						okToAdd = true;
					}
				}
				// The |= keeps a true already set in the right-primary branch, because this term
				// is false whenever primaryIsRight is true.
				okToAdd |= (!primaryIsRight && input.Item2.X < App.ScreenResolution.Width);

				// Only show the layer rectangles on the private display (user facing).
				if (okToAdd)
				{
					SourceRectangles.Add(MakeSourceStatusVM(input.Item1, rectFinalX,
						input.Item2.Y, input.Item2.Width, input.Item2.Height));
				}
			}
		}
		
		/// <summary>
		/// An ID not found in _sources gets Offline status, layer 0 and empty detail. Rectangles
		/// built before the inputs list is known therefore show as offline.
		/// </summary>
		private SourceStatusVM MakeSourceStatusVM(Guid guid, int x, int y, int width, int height)
		{
			var sourceRect = new Rect(x, y, width, height);
			var input = _sources.FirstOrDefault(s => s.InputID == guid);
			var status = CurrentInputStatus.Offline;
			string[] diagInfo = null;
			int layerIndex = 0;
			if (input != null)
			{
				status = input.Status;
				diagInfo = input.DiagInfo;
				layerIndex = input.LayerIndex;
			}
			return new SourceStatusVM(guid, layerIndex, status, _showSourceStatusDetail, diagInfo, sourceRect);
		}

		public void Startup()
		{
			// Listeners start before the JALVERA snapshot is read, so messages can arrive while
			// Startup is still running.
			_fanoutClient.Listen(new InputsMovedIxrinixExchangeMessage(FanoutClient_InputsMovedReceived));
			_fanoutClient.Listen(new InputStatusChangedIxrinixExchangeMessage(FanoutClient_InputStatusReceived));
			_fanoutClient.Listen(new OutputCountChangedIxrinixExchangeMessage(FanoutClient_OnOutputCountReceived));
			_fanoutClient.Listen(new WhiteboardStateChangedIxrinixExchangeMessage(FanoutClient_WhiteboardStateChanged));
			_fanoutClient.Listen(new NodeSettingsChangedIxrinixExchangeMessage(FanoutClient_NodeSettingsChanged));
			_fanoutClient.Start();

			var applicationStatus = _jalveraClient.GetApplicationStatus();
			// Writing the backing field skips the IsDuplicationEnabled change notification.
			_isDuplicationEnabled = applicationStatus.Response.DuplicateInput1;
			_currentOutputCount = applicationStatus.Response.NodeSettings.OutputCount;
			_showSourceStatusDetail = applicationStatus.Response.NodeSettings.
				ShowSourceNetworkDiagnosticInfo;

			//// Get source locations for initial UI display
			var clientLocations = _jalveraClient.GetInputLocations().Response;
			var clientInputsResponse = _jalveraClient.GetInputs();
			// _sources has to be assigned before UpdateSourceRects, or every rectangle would get
			// the offline defaults from MakeSourceStatusVM.
			_sources = clientInputsResponse.Response;

			UpdateSourceRects(clientLocations);
		}

		private void FanoutClient_OnOutputCountReceived(int outputCount)
		{
			// Unlike the other handlers, this runs on the fanout thread without using
			// _syncContext.
			_currentOutputCount = outputCount;
			// Makes WPF call DuplicateSourceCmdCanExecute again so the button follows the new
			// output count.
			CommandManager.InvalidateRequerySuggested();
		}

		private void FanoutClient_WhiteboardStateChanged(bool isWhiteboardVisible)
		{
			_isWhiteboardVisible = isWhiteboardVisible;
			CommandManager.InvalidateRequerySuggested();
		}

		private void FanoutClient_NodeSettingsChanged(NodeSettings settings)
		{
			_syncContext.Send(x =>
			{
				Log.Trace("NodeSettingsChanged.");
				// Only rectangles built or updated after this point pick up the new value.
				_showSourceStatusDetail = settings.ShowSourceNetworkDiagnosticInfo;
			}, null);
		}

		public void Shutdown()
		{
			// Stops the client started in Startup, so no further handlers run.
			_fanoutClient.Stop();
		}

		public void MoveToInputOne(int index)
		{
			// This is the same SetLayerIndex(index, 0) call the duplicate command makes before it
			// turns single-source mode on.
			_jalveraClient.SetLayerIndex(index, 0);
		}

		private bool DuplicateSourceCmdCanExecute(object param)
		{
			// Duplication needs at least two outputs, so a count of 0 or 1 disables the command.
			return _currentOutputCount > 1;
		}

		private void DuplicateSourceCmdExecute(object param)
		{
			if (CurrentSource == null)
				return;

			// The LayerIndex read here comes from the wrapper taken when CurrentSourceID was set.
			// For LayerIndex 3, the source is moved with SetLayerIndex(3, 0) and then
			// SetSingleSource(true) is called. For LayerIndex 1, single-source mode is turned off
			// instead.
			if (CurrentSource.InputInfo.LayerIndex != 1)
			{
				var result = _jalveraClient.SetLayerIndex(CurrentSource.InputInfo.LayerIndex, 0);
				// Each step goes on only if the one before succeeded. After a failure
				// IsDuplicationEnabled is unchanged and the menu stays open.
				if (result.Success)
				{
					result = _jalveraClient.SetSingleSource(true);
					if (result.Success)
					{
						IsDuplicationEnabled = true;
						IsSourceMenuVisible = false;
					}
				}
			}
			else
			{
				var result = _jalveraClient.SetSingleSource(false);
				if (result.Success)
				{
					IsDuplicationEnabled = false;
					IsSourceMenuVisible = false;
				}
			}
		}

		private bool RotateSourcesCmdCanExecute(object param)
		{
			// For example, three inputs with two visible enable rotation, while a single visible
			// input does not.
			return _sources.Count(x => x.IsVisible) > 1;
		}

		private void RotateSourcesCmdExecute(object param)
		{
			_jalveraClient.RotateLayers();
		}

		private void ToggleAudioCmdExecute(object param)
		{
			if (CurrentSource != null)
				_jalveraClient.ToggleAudio(CurrentSource.InputInfo.InputID);
		}

		private void RemoveCurrentSourceCmdExecute(object param)
		{
			if (CurrentSource != null)
				_jalveraClient.ForceDisconnect(CurrentSource.InputInfo.InputID);
		}
	}
}
