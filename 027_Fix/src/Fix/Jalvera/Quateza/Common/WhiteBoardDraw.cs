/*
 * Carries one whiteboard drawing command: canvas size, pen colour and thickness, an erase flag, an
 * optional background image and the points to draw.
 */
using System;
using System.Collections.Generic;

namespace Fix.Jalvera.Quateza.Common
{
    public class WhiteBoardDraw
    {
        public Guid ClientConnectionID { get; set; }
        public int CanvasWidth { get; set; }
        public int CanvasHeight { get; set; }
        public string Color { get; set; }
        public int PenThickness { get; set; }
        public bool IsErase { get; set; }
        public byte[] BackgroundImage { get; set; }
        public bool ImageCommand { get; set; }

        public List<WhiteBoardPoint> Points { get; set; }

        /// <summary>
        /// Points and Color start non-null, so a new command can be filled in without null checks.
        /// BackgroundImage stays null.
        /// </summary>
        public WhiteBoardDraw()
        {
            Points = new List<WhiteBoardPoint>();
            Color = string.Empty;
        }
    }
}
