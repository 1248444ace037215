/*
 * Exiter decorator that lets only the first exit request of any kind through. Every later call,
 * from any thread, gets false from the hook and is dropped.
 */
namespace Calrevel.Quateza.AppExiter
{
    public class SingleCallOnlyAppExiter : AppExiterDecoratorBase
    {

        private bool _alreadyExited;
        private readonly object _exitLock;

        public SingleCallOnlyAppExiter(IAppExiter appExiter) : base(appExiter)
        {
            _alreadyExited = false;
            _exitLock = new object();
        }

        protected override bool ActionToRunBeforeExiting()
        {
            // The lock makes the check and the set one step, so two concurrent callers cannot both
            // pass.
            lock (_exitLock)
            {
                if (_alreadyExited)
                    return false;

                _alreadyExited = true;
                return true;
            }
            
        }
    }
}
