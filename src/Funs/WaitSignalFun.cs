/*
 * Implements a step that suspends the flow under a configurable signal name and moves on when
 * resumed.
 */
using System.Threading.Tasks;
using Brabevik.FunFlows.Utils;
using MediatR;

namespace Brabevik.FunFlows.Funs
{
    public class WaitSignalFun : FunBase
    {
        [InputAttribute]
        public string? SignalName {get;set;}

        public override Task<IFunResult> ExecuteAsync(FunExecutionContext context)
        {
            // When SignalName is null, the step waits on SuspendResult.DEFAULT_SIGNAL_NAME.
            var result = this.Suspend(context, this.SignalName ?? SuspendResult.DEFAULT_SIGNAL_NAME);
            return Task.FromResult(result);
        }

        public override Task<IFunResult> ResumeAsync(FunExecutionContext context)
        {
            // Any resume advances to the next step, and the signal value is not inspected.
            var result = this.Next(context);
            return Task.FromResult(result);
        }
    }
}
