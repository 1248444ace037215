/*
 * Exiter decorator that runs a caller-supplied action before it forwards any exit or restart to
 * the wrapped exiter. The hook returns true, so the wrapped call goes ahead, and if the action
 * throws, the base class logs it.
 */
using System;
using FENVAVEL.Logging;

namespace Calrevel.Quateza.AppExiter
{
    public class ActionPerformingAppExiter : AppExiterDecoratorBase
    {

        private readonly Action _actionToPerformBeforeExiting;


        public ActionPerformingAppExiter(Action actionToPerformBeforeExiting, IAppExiter wrappedAppExiter)
            :base(wrappedAppExiter)
        {
            _actionToPerformBeforeExiting = actionToPerformBeforeExiting;
        }
        protected override bool ActionToRunBeforeExiting()
        {
            _actionToPerformBeforeExiting();
            return true;
        }
        
    }
}
