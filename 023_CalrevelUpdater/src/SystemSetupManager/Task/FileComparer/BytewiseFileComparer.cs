/*
 * Reports whether two files hold identical bytes, reading both fully through IFileIO. A null path
 * or a missing file on either side counts as not the same.
 */
using FENVAVEL.Lang;
using System.Threading.Tasks;
using Calrevel.Sys;

namespace Calrevel.Updater.SystemSetupManager.Task.FileComparer
{
    public class BytewiseFileComparer : IFileComparer
    {
        readonly IFileIO _fileIo;

        public BytewiseFileComparer(IFileIO fileIo)
        {
            _fileIo = fileIo;
        }

        public bool AreFilesSame(string file1, string file2)
        {
            if (IsEitherFileIsNullOrDoesNotExist(file1, file2))
                return false;

            var f1 = _fileIo.ReadBytes(file1);
            var f2 = _fileIo.ReadBytes(file2);
            
            // Checking the length first lets the byte loop index f2 with f1's indices without
            // running past its end.
            if (f1.Length != f2.Length)
            {
                return false;
            }
            return AreAllBytesTheSame(f1, f2);
        }

        private bool IsEitherFileIsNullOrDoesNotExist(string file1, string file2)
        {
            return file1 == null || file2 == null || !_fileIo.DoesFileExist(file1) || !_fileIo.DoesFileExist(file2);
        }

        /// <summary>
        /// Stops at the first differing byte; two empty arrays compare as the same.
        /// </summary>
        private bool AreAllBytesTheSame(byte[] f1, byte[] f2)
        {
            for (var i = 0; i < f1.Length; i++)
            {
                if (f1[i] != f2[i])
                {
                    return false;
                }
            }
            return true;
        }
    }
}
