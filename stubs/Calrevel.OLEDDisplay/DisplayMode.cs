// STAND-IN: Calrevel.OLEDDisplay.DisplayMode (front-panel OLED display library): how the text is
// shown, the names the server uses.
namespace Calrevel.OLEDDisplay
{
    public enum DisplayMode
    {
        Static,
        ScrollLeft,
        ScrollRight
    }
}
