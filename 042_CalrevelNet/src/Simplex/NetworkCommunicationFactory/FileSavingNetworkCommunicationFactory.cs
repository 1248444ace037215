/*
 * Wraps another factory so that each listener or sender it creates is paired with a newly reserved
 * file in FolderName, which is passed to FileSavingNetworkListener or FileSavingNetworkSender.
 */
using System.IO;
using System.Net;
using Calrevel.Net.Simplex.NetworkListener;
using Calrevel.Net.Simplex.NetworkSender;

namespace Calrevel.Net.Simplex.NetworkCommunicationFactory
{
    public class FileSavingNetworkCommunicationFactory : INetworkCommunicationFactory
    {
        private INetworkCommunicationFactory WrappedFactory { get; set; }
        private string FolderName { get; set; }

        public FileSavingNetworkCommunicationFactory(string folderName, INetworkCommunicationFactory wrappedFactory)
        {
            FolderName = folderName;
            WrappedFactory = wrappedFactory;
        }

        public INetworkListener CreateNetworkListener(IPEndPoint localEndpoint)
        {
            var listener = WrappedFactory.CreateNetworkListener(localEndpoint);
            return new FileSavingNetworkListener(GetNextFreeFile(listener), listener);
        }

        public INetworkSender CreateNetworkSender()
        {
            var sender = WrappedFactory.CreateNetworkSender();
            return new FileSavingNetworkSender(GetNextFreeFile(sender), sender);
        }


        /// <summary>
        /// Creates the folder if needed, then tries names of the form TypeName + counter + .save in
        /// that folder from 0 upward. It creates the first missing one as an empty file to reserve
        /// it. Example: for a FramerNetworkSender, with FramerNetworkSender0.save and
        /// FramerNetworkSender1.save present, it returns the path ending in
        /// FramerNetworkSender2.save.
        /// </summary>
        private string GetNextFreeFile(object obj)
        {
            Directory.CreateDirectory(FolderName);
            string prefixName = Path.Combine(FolderName, obj.GetType().Name);
            string suffixName = ".save";
            int count = 0;
            string name;

            do
            {
                name = string.Format("{0}{1}{2}", prefixName, count, suffixName);
                count++;
            } while (File.Exists(name));

            using (File.Create(name)) { };

            return name;
        }
    }
}
