using System;

namespace NordeRia {
    public unsafe partial class CDecodeSource {

        private void ReleaseResources () {
            if (pPipeline != null) {
                Module1.delete(pPipeline);
                pPipeline = null;
            }
        }

    }
}
