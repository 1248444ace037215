// STAND-IN: Calrevel.OLEDDisplay.IOledDisplay (front-panel OLED display library), the members the
// server calls.
using System;

namespace Calrevel.OLEDDisplay
{
    public interface IOledDisplay : IDisposable
    {
        DisplayMode TextDisplayMode { get; set; }

        byte Contrast { get; set; }

        string Text { get; set; }

        bool Initialize();

        void Clear();

        void Display();

        void TurnOn();
    }
}
