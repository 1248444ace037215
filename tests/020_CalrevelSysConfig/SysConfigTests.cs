using System;
using System.Collections.Generic;
using System.IO;
using Calrevel.Sys;
using Calrevel.Sys.Config;
using Calrevel.Sys.FileIO;
using Xunit;

namespace Tests.SysConfig
{
    public class SysConfigTests
    {
        /// <summary>
        /// SystemFileIO with every file put in one folder (the real location is C:\System.xml).
        /// </summary>
        private class FolderFileIO : IFileIO
        {
            private readonly SystemFileIO _io = new SystemFileIO();
            private readonly string _folder;
            public FolderFileIO(string folder) { _folder = folder; }
            public string In(string f) => Path.Combine(_folder, f.Substring(f.LastIndexOf('\\') + 1));
            public bool DoesFileExist(string f) => _io.DoesFileExist(In(f));
            public string Read(string f) => _io.Read(In(f));
            public byte[] ReadBytes(string f) => _io.ReadBytes(In(f));
            public void Write(string f, string c) => _io.Write(In(f), c);
            public void Write(string f, byte[] c) => _io.Write(In(f), c);
            public void Copy(string s, string d) => _io.Copy(In(s), In(d));
            public DateTime GetCreationTime(string f) => _io.GetCreationTime(In(f));
            public void Delete(string f) => _io.Delete(In(f));
            public void DeleteFolder(string f) => throw new NotSupportedException();
            public IEnumerable<string> GetRemovableDrives() => throw new NotSupportedException();
            public IEnumerable<string> GetAllFilesInFolder(string f) => throw new NotSupportedException();
            public void Move(string s, string t) => _io.Move(In(s), In(t));
        }

        [Fact]
        public void ProtectedSystemConfigLoadsBackAndAnEditedFileIsRejected()
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                var fileIo = new FolderFileIO(folder);
                var config = new SystemConfig { Product = Product.IxrinixTeam, ImageVersion = "1.2", ImagedDate = new DateTime(2020, 1, 2) };
                new SystemConfigProtection { FileIoOverride = fileIo }.Protect(config);

                SystemConfig loaded;
                Assert.True(new SystemConfigProtection { FileIoOverride = fileIo }.TryLoad(out loaded));
                Assert.Equal(Product.IxrinixTeam, loaded.Product);
                Assert.Equal("1.2", loaded.ImageVersion);

                var file = fileIo.In(SystemConfigFileLocation.FullFileLocation);
                File.WriteAllText(file, File.ReadAllText(file).Replace("IxrinixTeam", "IxrinixEnterprise"));
                Assert.False(new SystemConfigProtection { FileIoOverride = fileIo }.TryLoad(out loaded));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
