/*
 * Service menu window bound to an IServices instance. Both key presses and button clicks end up in
 * RunService: keys are collected by a KeyBuffer that was given RunService as its callback, and
 * clicks pass the ID of the clicked item. Closing is always cancelled, so the same instance stays
 * alive and is shown again through Show(WindowState).
 */
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Calrevel.Quateza.ServiceMode
{
	public partial class ServiceWindow : Window, IServiceWindow
	{
		private readonly IServices _services;
	    private readonly KeyBuffer _keyBuffer;

		public ServiceWindow(IServices services)
		{
			_services = services;
		    _keyBuffer = new KeyBuffer(_services.RunService);

			InitializeComponent();

			ExePathTb.Text = Assembly.GetExecutingAssembly().GetName().CodeBase;
	        // Called after InitializeComponent, once the window's content exists.
	        ListenToAllKeyboardInputWhileWindowHasFocus();

			// Bindings in the XAML resolve against the services object, and each service button
			// gets an IServiceItem as its own DataContext.
			DataContext = _services;
		}

		public void Show(WindowState windowState)
		{
			// Places the window at a fixed position before each show. Activate brings it to the
			// front.
			Top = 96;
			Left = 96;

			WindowState = windowState;
			Show();
			Activate();
		}

		protected override void OnClosing(CancelEventArgs e)
		{
			// Closing is blocked, so the close button does nothing and the window can be reused.
			e.Cancel = true;
		}


        private void ListenToAllKeyboardInputWhileWindowHasFocus()
        {
            // The handler is registered for the Window class, not just this instance.
            // handledEventsToo is true, so keys that a focused control already handled still reach
            // the buffer.
            EventManager.RegisterClassHandler(typeof(Window), Keyboard.KeyDownEvent, new KeyEventHandler(Window_KeyDown), true);
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            _keyBuffer.OnKeyDown(e);
        }

	    /// <summary>
	    /// Uses the clicked Button's DataContext to find the item. Clicks on anything else, or on
	    /// items that are not IServiceItem, are ignored. Exceptions are logged so that a failing
	    /// command cannot bring down the window.
	    /// </summary>
	    private void HandleServiceButtonClick(object sender, RoutedEventArgs e)
		{
			try
			{
				var btn = (sender as Button);
				if (btn != null && btn.DataContext != null)
				{
					var item = (btn.DataContext as IServiceItem);
					if (item != null)
						_services.RunService(item.ID);
				}
			}
			catch (Exception ex)
			{
                Log.Warn(ex, "Failed to run service command.");
			}
		}
        private static readonly FENVAVEL.Logging.TraceQueue Log = new FENVAVEL.Logging.TraceQueue("Calrevel.Quateza.ServiceMode.ServiceWindow");
	}
}
