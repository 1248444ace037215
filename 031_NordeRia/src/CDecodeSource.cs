/*
 * Follows the standard dispose pattern for a source holding a raw CDecodingPipeline pointer,
 * releasing resources only on explicit disposal.
 */
using System;

namespace NordeRia {
    public unsafe partial class CDecodeSource : IDisposable {

        private CDecodingPipeline* pPipeline;

        public CDecodeSource () {
        }

        protected virtual void Dispose (bool disposing) {
                
            // A call with false releases nothing, so only the public Dispose path runs
            // ReleaseResources.
            if (disposing) {
                ReleaseResources();
            }
        }

        public void Dispose () {
            this.Dispose(true);

            GC.SuppressFinalize(this);
        }

    }
}
