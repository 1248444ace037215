/*
 * Payloads for peer messages: every instance gets a fresh GUID string as its Id, and the generic
 * subclass adds a typed Data value.
 */
namespace Calrevel.Quateza.Meeting.Peer
{
    #region Using Directives

    using System;

    #endregion

    public class PeerPayload
    {
        public string Id { get; set; }

        public PeerPayload()
        {
            Id = Guid.NewGuid().ToString();
        }
    }

    public class PeerPayload<T> : PeerPayload
    {
        public T Data { get; set; }

        public PeerPayload()
        {
        }
    }
}
