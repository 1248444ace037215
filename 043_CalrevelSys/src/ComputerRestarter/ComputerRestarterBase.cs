/*
 * Restart and Shutdown each run a subclass hook that begins the operation, then hand the calling
 * thread to Block.
 */
using System.Threading;

namespace Calrevel.Sys.ComputerRestarter
    {

        public abstract class ComputerRestarterBase : IComputerRestarter
        {
            protected abstract void StartRestart();
            protected abstract void StartShutdown();

            public void Restart()
            {
                StartRestart();
                Block();
            }

            public void Shutdown()
            {
                StartShutdown();
                Block();
            }

            /// <summary>
            /// Never returns: the loop sleeps one millisecond at a time forever, so callers of
            /// Restart or Shutdown never get control back.
            /// </summary>
            private void Block()
            {
                while (true)
                {
                    Thread.Sleep(1);
                }   
            }
        }
    }
