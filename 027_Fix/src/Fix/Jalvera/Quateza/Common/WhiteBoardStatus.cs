using System.Collections.Generic;
using Calrevel.Messaging;

namespace Fix.Jalvera.Quateza.Common
{
    /// <summary>
    /// Undo and Redo appear as states alongside the play and pause states. On and Unavailable
    /// (999) come from the copy that stood in Common.cs; the other names are what the touch UI,
    /// the external API and the server set and read for these states.
    /// </summary>
    public enum AnnotationState
    {
        Off,
        OffSubMenu,
        Paused,
        Play,
        Undo,
        Redo,
        On,
        HMirror,
        Unavailable = 999,
        None = Off,
        Dormant = Off,
        AllowStartOnly = Off,
        InputAnnotating = On,
        AnnotationOn = On,
        AllowNoStartOrStop = On
    }

    public class WhiteBoardStatus
    {
        /// <summary>
        ///  Gets or sets whether whiteboard is enabled
        /// </summary>
        public bool IsWhiteBoardEnabled { get; set; }

        /// <summary>
        ///  Gets or sets current annotation status 
        /// </summary>
        public AnnotationState CurrentAnnotationState { get; set; }

        /// <summary>
        ///  Gets or sets background image byte array
        /// </summary>
        public byte[] BackgroundImage { get; set; }

        /// <summary>
        ///  Gets or sets board height
        /// </summary>
        public int Height { get; set; }

        /// <summary>
        ///  Gets or sets board width
        /// </summary>
        public int Width { get; set; }

        /// <summary>
        ///  Gets whether undo buttons enabled
        /// </summary>
        public bool UndoAvailable { get; set; }
        
        /// <summary>
        /// Gets whether redo button is available
        /// </summary>
        public bool RedoAvailable { get; set; }

        /// <summary>
        /// Gets whether the system is in a meeting
        /// </summary>
        public bool InMeeting { get; set; }

        /// <summary>
        /// Gets the connection info of the remote whiteboard client
        /// </summary>
        public ConnectionInfo RemoteConnectionInfo { get; set; }

        /// <summary>
        /// Gets the drawing commands that make up this status
        /// </summary>
        public List<WhiteBoardDraw> Commands = new List<WhiteBoardDraw>();
    }
}
