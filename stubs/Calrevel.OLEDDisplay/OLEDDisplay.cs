// STAND-IN: Calrevel.OLEDDisplay.OLEDDisplay (front-panel OLED display library), the driver of
// the front-panel display. No display device is present here: Initialize reports failure, and
// the other calls only keep the values they are given.
namespace Calrevel.OLEDDisplay
{
    public class OLEDDisplay : IOledDisplay
    {
        public DisplayMode TextDisplayMode { get; set; }

        public byte Contrast { get; set; }

        public string Text { get; set; }

        public bool Initialize()
        {
            return false;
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
