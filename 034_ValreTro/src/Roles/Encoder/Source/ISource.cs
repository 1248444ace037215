using Calrevel.IO.PCIe;
using ValreTro.Common;
using ValreTro.Roles.Encoder.EventArguments;
using FENVAVEL.Inputs;
using ValreTro.CppDiagnostics.LanviRia;
using ValreTro.SystemCore;

namespace ValreTro.Roles.Encoder.Source
{
    public interface ISource
    {
        /// <summary>
        /// This event is raised when encode data is ready
        /// </summary>
        event EncodeDataEventHandler EncodeDataEvent;

        /// <summary>
        /// This event is raised if the source resolution is changed.
        /// </summary>
        event ResolutionChangeEventHandler ResolutionChangeEvent;

        /// <summary>
        /// This event is raised when the offset for the source is changed and a new storage file is started.
        /// </summary>
        event VideoOffsetInSecondsEventHandler VideoOffsetInSecondsEvent;

        /// <summary>
        /// Event raised when exposed state of SourceBase is changed: Startup/ShutDown/initialize error etc
        /// </summary>
        event EncodeOperationStatusEventHandler EncodeOperationStatusEvent;

        /// <summary>
        /// Properties
        /// </summary>
        int HActive { get; }
        /// <summary>
        /// The active frame size is in pixels.
        /// </summary>
        int VActive { get; }

        /// <summary>
        /// Gets a value indicating whether [generate thumbnail].
        /// </summary>
        /// <value><c>true</c> if [generate thumbnail]; otherwise, <c>false</c>.</value>
        bool GenerateThumbnail { get; set; }

        /// <summary>
        /// Gets or sets the width of the thumbnail.
        /// </summary>
        /// <value>The width of the thumbnail.</value>
        int ThumbnailWidth { get; set; }

        /// <summary>
        /// Gets or sets the height of the thumbnail.
        /// </summary>
        /// <value>The height of the thumbnail.</value>
        int ThumbnailHeight { get; set; }

        /// <summary>
        /// Enqueues a Key Code Down/Key Code Up event.
        /// </summary>
        /// <param name="action">Defines if Key is Up or Down.</param>
        void SendKey(KeyboardAction action);

        /// <summary>
        /// Enqueues a mouse event.
        /// </summary>
        /// <param name="action">Defines the Mouse action.</param>
        void SendMouse(CursorAction action);

        /// <summary>
        /// Gets the frames per second getter method.
        /// </summary>
        /// <value>The frames per second.</value>
        int FPS { get; }

        /// <summary>
        /// Startup method to be called by implementing classes.
        /// </summary>
        /// <returns></returns>
        bool Startup();


        /// <summary>
        /// Shutdown method to be called by implementing classes.
        /// </summary>
        void Shutdown();


        /// <summary>
        /// The frame size is passed with each frame, so it can differ from HActive and VActive
        /// while a resolution change is taking place.
        /// </summary>
        bool EncodeFrame(UbiPixelFormat pixelFormat, int HActive, int VActive, int numImageBytes,
            DMAMemory uncompressedImageData, int uncompressedImageDataStartOffset);
    }
}
