using System;

namespace Calrevel.Sys.Processes.Process
{
    /// <summary>
    /// IProcess over a System.Diagnostics.Process. Exit events are turned on when Finished gets its
    /// first handler.
    /// </summary>
    public class SystemDiagnosticProcess : IProcess
    {
        private readonly System.Diagnostics.Process _process;

        private Action<int> _finished;

        public event Action<int> Finished
        {
            add
            {
                if (_finished == null)
                {
                    _process.EnableRaisingEvents = true;
                }
                _finished += value;
            }
            remove { _finished -= value; }
        }

        public SystemDiagnosticProcess(System.Diagnostics.Process process)
        {
            _process = process;
            _process.Exited += OnExited;
        }

        public int ExitCode { get { return _process.ExitCode; } }

        public void Kill()
        {
            _process.Kill();
        }

        public void WaitForExit()
        {
            _process.WaitForExit();
        }

        public bool WaitForExit(int milliseconds)
        {
            return _process.WaitForExit(milliseconds);
        }

        private void OnExited(object sender, EventArgs e)
        {
            // The wait without a timeout also lets redirected output finish before Finished.
            _process.WaitForExit();

            var finished = _finished;
            if (finished != null)
            {
                finished(_process.ExitCode);
            }
        }
    }
}
