/*
 * Opens service mode when the keyboard filter fires its callback. StartMonitoring registers
 * EnterServiceMode with the filter, so nothing happens before that call. EnterServiceMode sends a
 * service-mode-entered message on the Ixrinix fanout exchange first and then shows the service
 * window in the normal state. The window is created elsewhere and can be shown again on every
 * trigger.
 */
using System.Windows;
using Calrevel.Messaging.IxrinixExchange;
using Calrevel.Messaging.IxrinixExchange.Message;
using Calrevel.Messaging.Fanout;
using Calrevel.Sys.Keyboard;

namespace Calrevel.Quateza.ServiceMode.ServiceModeLauncher
{
    public class KeyboardFilterServiceModeLauncher : IServiceModeLauncher
    {
        private IKeyboardFilter KeyboardFilter { get; set; }

        private IExchangeSender<IIxrinixFanoutExchangeSendingMessage> IxrinixSender { get; set; }

        private IServiceWindow ServiceWindow { get; set; }

        public KeyboardFilterServiceModeLauncher(IKeyboardFilter keyboardFilter, IExchangeSender<IIxrinixFanoutExchangeSendingMessage> ixrinixSender, IServiceWindow serviceWindow)
        {
            KeyboardFilter = keyboardFilter;
            IxrinixSender = ixrinixSender;
            ServiceWindow = serviceWindow;
        }

        public void StartMonitoring()
        {
            KeyboardFilter.StartFilter(EnterServiceMode);
        }

        /// <summary>
        /// Public, so it can also be called directly without going through the keyboard filter.
        /// </summary>
        public void EnterServiceMode()
        {
            IxrinixSender.SendMessage(new ServiceModeEnteredIxrinixExchangeMessage());
            ServiceWindow.Show(WindowState.Normal);
        }
    }
}
