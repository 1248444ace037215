/*
 * Serves image browsing, deletion, download and whiteboard loading requests through the service
 * registrar. Start registers four handlers keyed by message type. Each handler works on image
 * files found in the snapshot folder and on removable drives, as listed by GetImageFolders. Image
 * ids are file paths, and every handler that takes ids first checks them with IsInImageFolder,
 * skipping or refusing any path outside those folders. Thumbnails are decoded small, re-encoded as
 * JPEG and returned with their local path as id.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Media.Imaging;
using FENVAVEL.Logging;
using ConejoCore;
using Fix.Jalvera.Quateza.Common;
using Calrevel.Messaging.Fanout;
using Calrevel.Messaging.WhiteBoardExchange;
using Calrevel.Messaging.WhiteBoardExchange.WhiteBoardMessage;
using Calrevel.Sys;

namespace Calrevel.Quateza.ImageManager
{
    public class ImageManagerComponent : IComponent
    {
        private static readonly TraceQueue Log = new TraceQueue(typeof(ImageManagerComponent));

        private readonly IFileIO _fileIo;
        private readonly IZipBuilder _zipBuilder;
        private readonly IJalveraServiceRegistrar _jalveraServiceRegistrar;
        private readonly IWhiteboard _whiteboard;
        private readonly WhiteBoardExchangeSender _whiteboardSender;

        private readonly String _snapshotFolder;

        /// <summary>
        /// Generated once per instance and sent as the whiteboard client connection id, so every
        /// drawing this component sends carries the same id.
        /// </summary>
        private readonly Guid _id;

        public string Name { get { return "Image Manager"; } }

        public ImageManagerComponent(IFileIO fileIo, IZipBuilder zipBuilder, 
            IJalveraServiceRegistrar jalveraServiceRegistrar, IWhiteboard whiteboard,
            WhiteBoardExchangeSender whiteboardSender, String snapshotFolder)
        {
            _fileIo = fileIo;
            _zipBuilder = zipBuilder;
            _jalveraServiceRegistrar = jalveraServiceRegistrar;
            _whiteboard = whiteboard;
            _whiteboardSender = whiteboardSender;

            _snapshotFolder = snapshotFolder;

            _id = Guid.NewGuid();
        }

        public void Start()
        {
            _jalveraServiceRegistrar.Register<List<ImageData>>(MessageType.GetAllThumbnails, GetAllThumbnails);

            _jalveraServiceRegistrar.Register<List<String>, bool>(MessageType.DeleteImages, DeleteImages);
            _jalveraServiceRegistrar.Register<List<String>, byte[]>(MessageType.DownloadImages, DownloadImages);

            _jalveraServiceRegistrar.Register<String, bool>(MessageType.LoadImageToWhiteboard, LoadImageToWhiteboard);
        }

        public void Stop()
        {
        
        }

        private List<ImageData> GetAllThumbnails()
        {
            Log.Debug("Getting all thumbnails");
            var allImageData = new List<ImageData>();

            IEnumerable<String> pictures = GetPictures();

            foreach (String file in pictures)
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // Decoding at 178 pixels wide keeps thumbnail memory small; with only the width
                // set, the height follows the aspect ratio.
                bitmap.DecodePixelWidth = 178;
                // OnLoad reads the whole image during EndInit, so the file is not held open
                // afterwards, and Freeze makes the bitmap immutable.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.UriSource = new Uri(file, UriKind.Absolute);
                bitmap.EndInit();
                bitmap.Freeze();

                allImageData.Add(MakeImageData(bitmap));
            }

            return allImageData;
        }

        private bool DeleteImages(List<String> ids)
        {
            Log.Debug("Deleting {0} images : {1}", ids.Count, string.Join(", ", ids));

            foreach (String id in ids)
            {
                if (!IsInImageFolder(id))
                {
                    Log.Warn("Ignoring image outside of the image folders: {0}", id);
                    continue;
                }
                _fileIo.Delete(id);
            }

            // Returns true even when some ids were skipped.
            return true;
        }

        private byte[] DownloadImages(List<String> ids)
        {
            Log.Debug("Downloading {0} images : {1}", ids.Count, string.Join(", ", ids));
            
            IZipStep step = _zipBuilder.CreateZip();

            foreach (String id in ids)
            {
                if (!IsInImageFolder(id))
                {
                    Log.Warn("Ignoring image outside of the image folders: {0}", id);
                    continue;
                }
                // Each zip entry is named with its id, which is the full path given by the caller.
                step.Add(id, _fileIo.ReadBytes(id));
            }

            return step.Finish();
        }

        private bool LoadImageToWhiteboard(String id)
        {
            Log.Debug("Loading {0}", id);

            if (!IsInImageFolder(id))
            {
                Log.Warn("Ignoring image outside of the image folders: {0}", id);
                return false;
            }

            // The whiteboard is made visible before the image is sent to it.
            _whiteboard.IsVisible = true;

            // The image is opened only to read its dimensions for the canvas; the raw file bytes
            // become the background unchanged.
            using (Image img = Image.FromFile(id))
            {
                WhiteBoardDraw wbDraw = new WhiteBoardDraw
                {
                    CanvasWidth = img.Width,
                    CanvasHeight = img.Height,
                    ClientConnectionID = _id,
                    BackgroundImage = File.ReadAllBytes(id),
                    ImageCommand = true
                };

                _whiteboardSender.SendMessage(new DrawWhiteBoardMessage(wbDraw));
            }

            return true;
        }

        /// <summary>
        /// Re-encodes the already downscaled bitmap as JPEG whatever the source format, and uses
        /// its local file path as the image id.
        /// </summary>
        private ImageData MakeImageData(BitmapImage bitmap)
        {
            var encoder = new JpegBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            Byte[] image;
            using (MemoryStream stream = new MemoryStream())
            {
                encoder.Save(stream);
                image = stream.ToArray();
            }
            return new ImageData(
                bitmap.UriSource.LocalPath, "jpeg", image
                );
        }

        private List<String> GetImageFolders()
        {
            List<String> folders = new List<String>();

            //Two folders to check : NetDisks and the snapshots
            folders.Add(_snapshotFolder);
            // Removable drives are queried on each call, so drives inserted later are included.
            folders.AddRange(_fileIo.GetRemovableDrives());

            return folders;
        }

        /// <summary>
        /// Both sides are turned into absolute paths with ".." segments resolved before comparing,
        /// so an id like folder\..\other is judged by where it actually points.
        /// </summary>
        private bool IsInImageFolder(String path)
        {
            if (String.IsNullOrEmpty(path)) return false;

            String fullPath = Path.GetFullPath(path);
            foreach (String folder in GetImageFolders())
            {
                // An empty folder entry is treated as the current directory.
                String root = Path.GetFullPath(String.IsNullOrEmpty(folder) ? "." : folder);
                // The trailing separator makes C:\snap\ the prefix, so C:\snapshots\a.jpg does not
                // count as inside C:\snap.
                if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    root += Path.DirectorySeparatorChar;

                if (fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return true;
            }

            return false;
        }

        private IEnumerable<String> GetPictures()
        {
            List<String> folders = GetImageFolders();

            List<String> files = new List<String>();
            foreach (String folder in folders)
            {
                // Only .jpg, .jpeg, .png, .bmp and .gif files are kept, whatever the letter case.
                files.AddRange(
                    _fileIo.GetAllFilesInFolder(folder).Where(x => x.ToLower().EndsWith(".jpg") ||
                        x.ToLower().EndsWith(".jpeg") || x.ToLower().EndsWith(".png") || x.ToLower().EndsWith(".bmp") || x.ToLower().EndsWith(".gif")));
            }

            return files;
        }
    }
}
