/*
 * Holds native pointers to a trace queue and to an implementation object, and hands signature
 * checks to native code through Module1. Callers pass the raw ticket, password and signature
 * buffers with their lengths, and the native result comes back as a bool. Shutdown, which Dispose
 * calls, releases the implementation object.
 */
using System;
using System.Runtime.InteropServices;

namespace ValreTro.Crypto.MileTor
{
    public class RDPSecuredInvitationHash : IDisposable
    {
        private unsafe TraceQueueImpl* m_pTraceQueueImpl;
        private unsafe RDPSecuredInvitationHashImpl* m_pRDPSecuredInvitationHashImpl;

        /// <summary>
        /// Stores the trace queue pointer only when it is non-null; otherwise the field keeps its
        /// default null.
        /// </summary>
        public unsafe RDPSecuredInvitationHash(IntPtr pTraceQueueImpl)
        {
            if (pTraceQueueImpl.ToPointer() != null)
            {
                this.m_pTraceQueueImpl = (TraceQueueImpl*)pTraceQueueImpl.ToPointer();
            }
        }

        private void Destroy()
        {
            this.Shutdown();
        }

        /// <summary>
        /// Releases the native object through Module1.akg and then delete, and clears the field so
        /// that later calls do nothing.
        /// </summary>
        public unsafe void Shutdown()
        {
            RDPSecuredInvitationHashImpl* t;
            RDPSecuredInvitationHashImpl* rDPSecuredInvitationHashImplPointer = this.m_pRDPSecuredInvitationHashImpl;
            if (rDPSecuredInvitationHashImplPointer != null)
            {
                t = rDPSecuredInvitationHashImplPointer;
                Module1.akg(t);
                Module1.delete((void*)t);
                this.m_pRDPSecuredInvitationHashImpl = null;
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsSignatureValid(IntPtr ticketInnerXml, int ticketInnerXmlCount, IntPtr password, int passwordCount, IntPtr signature, int signatureCount)
        {
            byte* pSignature;
            byte* pPassword;
            // The buffers are read through raw pointers, so the caller must keep them valid and
            // pinned until the call returns.
            byte* pTicketInnerXml = (byte*)ticketInnerXml.ToPointer();
            pPassword = (byte*)password.ToPointer();
            pSignature = (byte*)signature.ToPointer();
            return Module1.akh(this.m_pRDPSecuredInvitationHashImpl, pTicketInnerXml, ticketInnerXmlCount, pPassword, passwordCount, pSignature, signatureCount);
        }

        /// <summary>
        /// With disposing false nothing is released.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)]bool disposing)
        {
            if (disposing)
            {
                this.Shutdown();
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
