/*
 * Exposes the board's two video input channels to the input framework and controls when their
 * arrival is announced. Startup creates a UvioInput for channels 0 and 1, subscribes to each one's
 * add and remove events, and keeps those whose Startup succeeds. An added input is forwarded as
 * InputAdded at once while AllowNewInputs is true; otherwise it is queued in pendingInputs until
 * the flag is switched back on. A removal drops any queued entry for that input and is always
 * forwarded.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using FENVAVEL.Inputs;
using FENVAVEL.Logging;
using Calrevel.IO.PCIe;

namespace Calrevel.Quateza.Inputs.Video
{
    public class UvioBoardInputProvider : IInputProvider
    {
        /// <summary>
        /// Switching from false to true drains the queue in arrival order, raising InputAdded for
        /// each entry; if a handler sets the flag back to false, draining stops and the rest stay
        /// queued. Any other assignment just stores the value.
        /// </summary>
        public bool AllowNewInputs { get { return allowNewInputs; } set { if (!allowNewInputs && value) { allowNewInputs = value; while (allowNewInputs && pendingInputs.Any()) { var input = pendingInputs[0]; pendingInputs.Remove(input); OnInputAdded(input); } } else { allowNewInputs = value; } } }

        public event InputAddedHandler InputAdded;

        protected void OnInputAdded(UvioInput inputAdded)
        {
            if (InputAdded != null)
                InputAdded(this, inputAdded);
        }

        public event InputRemovedHandler InputRemoved;

        protected void OnInputRemoved(UvioInput input)
        {
            if (InputRemoved != null)
                InputRemoved(this, input);
        }

        public void SetName(string ixrinixName)
        {
            //Nothing needed right now
        }

        public void SetPassword(string newPassword)
        {
            //Nothing needed right now
        }

        public void AddMembershipIntoMGrp(IPAddress address)
        {
            //Nothing needed right now
        }

        public void DropMembershipFromMGrp(IPAddress address)
        {
            //Nothing needed right now
        }

        #region Members

        public bool IsRunning { get; private set; }
        private readonly object inputsLock = new object();
        private readonly List<UvioInput> inputs = new List<UvioInput>();
        private readonly List<UvioInput> pendingInputs = new List<UvioInput>(); 
        private readonly UbiPCIInterface pci;
        private bool allowNewInputs = true;

        #endregion

        public UvioBoardInputProvider(UbiPCIInterface pci)
        {
            this.pci = pci;
        }

        public bool Startup()
        {

            // Startup first tears down any existing inputs, so calling it twice does not leave
            // duplicate channels.
            Shutdown();

            IsRunning = true;

            if (pci != null)
            {
                for (int c = 0; c < 2; c++)
                {
                    var input = new UvioInput(pci, c);
                    input.InputAdded += input_InputAdded;
                    input.InputRemoved += input_InputRemoved;

                    if (input.Startup())
                    {
                        inputs.Add(input);
                    }
                    else
                    {
                        TraceQueue.TraceOld(this, TracingLevel.Error,
                                   "Failed to initialize UVIO input channel {0}", c);
                    }
                }
            }

            // Returns true even when no PCI interface was given or a channel failed to start.
            return true;
        }

        private void input_InputRemoved(object sender, IInput inputRemoved)
        {
            var input = (UvioInput)inputRemoved;
            if(pendingInputs.Contains(input))
                pendingInputs.Remove(input);
            OnInputRemoved(input);
        }

        private void input_InputAdded(object sender, IInput inputAdded)
        {
            if (!AllowNewInputs)
            {
                pendingInputs.Add((UvioInput)inputAdded);
                return;
            }
            OnInputAdded((UvioInput) inputAdded);
        }

        public void Shutdown()
        {
            IsRunning = false;

            lock (inputsLock)
            {
                while (inputs.Count > 0)
                {
                    var input = inputs[0];
                    // Handlers are detached before input.Shutdown, so the removal the input raises
                    // while shutting down is not forwarded by this provider.
                    input.InputAdded -= input_InputAdded;
                    input.InputRemoved -= input_InputRemoved;
                    inputs.RemoveAt(0);
                    input.Shutdown();
                    input = null;
                }
            }
        }

        public IEnumerable<IInput> GetCurrentInputs()
        {
            List<IInput> inputsCopy;
            // A copy taken under the lock lets callers enumerate it while Shutdown empties the
            // list.
            lock (inputsLock)
                inputsCopy = new List<IInput>(inputs);
            return inputsCopy;
        }
    }
}
