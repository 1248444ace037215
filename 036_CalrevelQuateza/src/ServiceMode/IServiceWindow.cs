/*
 * A window that is shown in a WPF WindowState the caller passes in.
 */
using System.Windows;

namespace Calrevel.Quateza.ServiceMode
{
    public interface IServiceWindow
    {
        void Show(WindowState windowState);
    }
}
