// STAND-IN: Calrevel.OLEDDisplay.FakeOledDisplay (front-panel OLED display library), the display
// used on units without a front panel: it accepts every call and shows nothing.
namespace Calrevel.OLEDDisplay
{
    public class FakeOledDisplay : IOledDisplay
    {
        public DisplayMode TextDisplayMode { get; set; }

        public byte Contrast { get; set; }

        public string Text { get; set; }

        public bool Initialize()
        {
            return true;
        }

        public void Clear()
        {
            Text = string.Empty;
        }

        public void Display()
        {
        }

        public void TurnOn()
        {
        }

        public void Dispose()
        {
        }
    }
}
