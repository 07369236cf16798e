/*
 * Implements a step that pauses the flow under a fixed signal name until a signal value matching
 * one of its expected conditions arrives. Each pause on entry and each accepted resume is
 * published through MediatR as a WaitFunNotification. Both notifications carry the expected
 * conditions.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Brabevik.FunFlows.Flows;
using MediatR;

namespace Brabevik.FunFlows.Funs
{
    public class WaitAnyFun : FunBase
    {
        readonly IMediator _mediator;

        /// <summary>
        /// Every WaitAnyFun suspends under this same name, so all of them are woken by the same
        /// signal.
        /// </summary>
        public const string SIGNAL_NAME = "__WAIT_ANY__";
        /// <summary>
        /// Key under which the accepted condition is stored in the instance's step results.
        /// </summary>
        public const string RecordKey_ReceivedCondition = "ReceivedConditions";

        public IList<string> Expects {get;set;} = new List<string>();

        public WaitAnyFun(IMediator mediator)
        {
            _mediator = mediator;
        }

        public override async Task<IFunResult> ExecuteAsync(FunExecutionContext context)
        {
            // The suspend result is built before publishing, and it is returned only after Publish
            // completes.
            var result = this.Suspend(context, SIGNAL_NAME);
            // notify
            await this._mediator.Publish(new WaitFunNotification{
                FunId = this.GetIdentifier(),
                SignalName = SIGNAL_NAME,
                ExpectedConditions = Expects,
                CurrentConditions = new List<string>()
            });
            return result;
        }

        public override async Task<IFunResult> ResumeAsync(FunExecutionContext context)
        {
            // A missing signal value gives null, which the next check treats like an empty string.
            var receivedCondition = context.SignalValue?.ToObject<string>();

            // Empty or missing values keep the step suspended rather than failing.
            if(string.IsNullOrEmpty(receivedCondition))
            {
                return this.Suspend(context, SIGNAL_NAME);
            }

            // List Contains compares strings exactly, so with Expects ["approve","reject"] the
            // value "Reject" or "maybe" suspends again, while "reject" proceeds.
            if(!Expects.Contains(receivedCondition))
            {
                return this.Suspend(context, SIGNAL_NAME);
            }

            // record
            var previous = new List<string>{ receivedCondition };
            // The accepted value is stored as a one-element JSON array, for example ["reject"],
            // and it replaces any earlier value under the same key.
            context.Instance.SetStepResult(this.GetIdentifier(), RecordKey_ReceivedCondition, Newtonsoft.Json.Linq.JToken.FromObject(previous));

            // notify
            await this._mediator.Publish(new WaitFunNotification{
                FunId = this.GetIdentifier(),
                SignalName = SIGNAL_NAME,
                ExpectedConditions = Expects,
                CurrentConditions = new List<string>{ receivedCondition }
            });

            // 继续执行
            return this.Next(context);
        }
    }
}
