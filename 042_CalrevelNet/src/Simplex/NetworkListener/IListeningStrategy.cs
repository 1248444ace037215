/*
 * Strategy contract for starting and stopping asynchronous listening, and for extracting the
 * received data and remote endpoint from an IAsyncResult.
 */
using System;
using System.Net;

namespace Calrevel.Net.Simplex.NetworkListener
{
    public interface IListeningStrategy
    {
        void ReadDataAndRemoteEndPointFromAsyncResult(IAsyncResult result, IPEndPoint localEndpoint, Action<DataEndPoint> dataRead);

        void StartListen(AsyncCallback callback, object state);

        void StopListen();
    }

}
