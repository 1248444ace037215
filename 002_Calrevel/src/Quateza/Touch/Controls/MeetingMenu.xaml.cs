using System.Windows.Controls;

namespace Calrevel.Quateza.Touch.Controls
{
    public partial class MeetingMenu : UserControl
    {
        public MeetingMenu()
        {
            InitializeComponent();
        }
    }
}
