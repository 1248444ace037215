/*
 * Holds one input's rectangle, layer index, status and detail text for the private-display view to
 * bind to. Status raises a change and logs only when the value really changes, while
 * ShowStatusDetail and StatusDetail raise one on every set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using FENVAVEL.Logging;
using Fix.Jalvera.Quateza;

using Calrevel.Common;

namespace Calrevel.Quateza.Touch.ViewModels
{
	public class SourceStatusVM : ViewModelBase
	{
		private static readonly TraceQueue Log = new TraceQueue( MethodBase.GetCurrentMethod( ).DeclaringType.FullName );

		private CurrentInputStatus _status;
		private string _statusDetail;
		private bool _showStatusDetail = false;
		
		public SourceStatusVM(Guid guid, int index, CurrentInputStatus status, bool showDetail, IEnumerable<string> statusDetailParts, Rect sourceRect)
		{
			Guid = guid;
			Index = index;
			Status = status;

			SourceRect = sourceRect;
			ShowStatusDetail = showDetail;

			SetStatusDetail(statusDetailParts);
		}

		public Guid Guid
		{
			get;
			private set;
		}

		public int Index
		{
			get;
			private set;
		}

		public Rect SourceRect
		{
			get;
			private set;
		}
		
		public CurrentInputStatus Status
		{
			get
			{
				return _status;
			}
			
			set
			{
				if (_status != value)
				{
					Log.Debug("Status changed from {0} to {1}", _status, value);
					_status = value;
					OnPropertyChanged("Status");
				}
			}
		}

		public bool ShowStatusDetail
		{
			get
			{
				return _showStatusDetail;
			}
			set
			{
				_showStatusDetail = value;
				OnPropertyChanged("ShowStatusDetail");
			}
		}

		public string StatusDetail
		{
			get
			{
				return _statusDetail;
			}
			private set
			{
				_statusDetail = value;
				OnPropertyChanged("StatusDetail");
			}
		}

		/// <summary>
		/// Called by the constructor and again by SecondDisplayViewModel on each status message.
		/// Null parts give an empty string.
		/// </summary>
		public void SetStatusDetail(IEnumerable<string> statusDetailParts)
		{
			if (statusDetailParts == null)
			{
				this.StatusDetail = string.Empty;
				return;
			}

			// Each part gets " | " after it, so ["a", "b"] becomes "a | b | ", and an empty
			// sequence returns the empty seed.
			this.StatusDetail = statusDetailParts.Aggregate(string.Empty, (current, statusDetailPart) => current + statusDetailPart + " | ");
		}
	}
}
