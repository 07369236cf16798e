/*
 * Adds entry points for starting a flow instance and for delivering a signal to one. The id-based
 * overloads resolve the instance and definition repositories from the service provider. They load
 * the instance and then its definition, and return an error result instead of throwing when either
 * is missing. Otherwise they hand the loaded objects to the invoker's own core methods. The
 * non-Core variants chain the single invocation record from a core call into
 * HandleInvocationRecordAsync and return the records that call produces.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Brabevik.FSharpExtensions;
using Brabevik.FunFlows.Definitions;
using Brabevik.FunFlows.Storages;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.FSharp.Core;
using Newtonsoft.Json.Linq;

namespace Brabevik.FunFlows.Flows
{
    public static class IFlowInvokerExtensions
    {
        /// <summary>
        /// 核心启动方法：根据流程实例 Id<br/>
        /// 1. 从仓储中获取 FlowInstance  <br/>
        /// 2. 从定义仓储中获取 FlowDefinition  <br/>
        /// 3. 委托给 BeginCoreAsync 继续执行流程逻辑 <br/>
        /// </summary>
        public static async Task<FSharpResult<FlowInvocationRecord, IFlowRunError>> BeginCoreAsync(this IFlowInvoker flowInvoker, IServiceProvider sp, string instanceId)
        {
            // GetRequiredService throws if either repository is not registered, so that case
            // surfaces as an exception, not an error result.
            var instanceRepo = sp.GetRequiredService<IFlowInstanceRepo>();
            var definitionRepo = sp.GetRequiredService<IFlowDefinitionRepo>();

            var flow = await instanceRepo.GetByIdAsync(instanceId);
            // A missing instance becomes a RuntimeErr result keyed by the requested id.
            if(flow == null)
            {
                return FSharpResultFactory.ToErrResult<FlowInvocationRecord, IFlowRunError>(new FlowErr_RuntimeErr(instanceId, "指定的流程实例不存在"));
            }
            // The definition is found through the instance's stored DefinitionId, so the instance
            // must be loaded first.
            var definition = await definitionRepo.GetByIdAsync(flow.DefinitionId);
            if(definition == null)
            {
                return FSharpResultFactory.ToErrResult<FlowInvocationRecord, IFlowRunError>(new FlowErr_RuntimeErr(instanceId, "流程定义不存在(定义id=" + flow.DefinitionId+ ")"));
            }

            // Calls the invoker's overload that takes loaded objects, passing along the same
            // instance repo resolved here.
            var result = await flowInvoker.BeginCoreAsync(sp, instanceRepo, definition, flow);
            return result;
        }

        /// <summary>
        /// Id-based start that also follows up on the first invocation record.
        /// </summary>
        public static async Task<FSharpResult<IEnumerable<FlowInvocationRecord>, IFlowRunError>> BeginAsync(this IFlowInvoker invoker, IServiceProvider sp, string instanceId)
        {
            // The second lambda keeps only the records returned by HandleInvocationRecordAsync, so
            // the first record r is not part of the success value.
            var ret = await BeginCoreAsync(invoker, sp, instanceId).SelectMany(
                (r) => invoker.HandleInvocationRecordAsync(sp, r), 
                (r, records)=>records
            );
            return ret;
        }

        /// <summary>
        /// Same chaining as the id-based BeginAsync, for callers that already hold the repo,
        /// definition and instance, so nothing is loaded here.
        /// </summary>
        public static async Task<FSharpResult<IEnumerable<FlowInvocationRecord>, IFlowRunError>> BeginAsync(this IFlowInvoker invoker, IServiceProvider sp, IFlowInstanceRepo instanceRepo, FlowDefinition definition, FlowInstance instance)
        {
            var ret = await invoker.BeginCoreAsync(sp, instanceRepo, definition, instance).SelectMany(
                (r) => invoker.HandleInvocationRecordAsync(sp, r), 
                (r, records) => records
            );
            return ret;
        }

        /// <summary>
        /// 核心信号处理方法：<br/>
        /// 1. 加载实例和定义（同 BeginCoreAsync） <br/>
        /// 2. 委托给 SignalCoreAsync 继续处理信号 <br/>
        /// </summary>
        public static async Task<FSharpResult<FlowInvocationRecord, IFlowRunError>> SignalCoreAsync(this IFlowInvoker flowInvoker, IServiceProvider sp, string instanceId, string signalName, JToken signalValue)
        {
            // Mirrors BeginCoreAsync's loading steps, then routes the signal name and value to the
            // invoker.
            var instanceRepo = sp.GetRequiredService<IFlowInstanceRepo>();
            var definitionRepo = sp.GetRequiredService<IFlowDefinitionRepo>();

            var flow = await instanceRepo.GetByIdAsync(instanceId);
            if(flow == null)
            {
                return FSharpResultFactory.ToErrResult<FlowInvocationRecord, IFlowRunError>(new FlowErr_RuntimeErr(instanceId, "指定的流程实例不存在"));
            }
            // As in BeginCoreAsync, the definition lookup depends on the instance loaded just
            // above.
            var definition = await definitionRepo.GetByIdAsync(flow.DefinitionId);
            if(definition == null)
            {
                return FSharpResultFactory.ToErrResult<FlowInvocationRecord, IFlowRunError>(new FlowErr_RuntimeErr(flow.Id, "流程定义不存在(定义id=" + flow.DefinitionId+ ")"));
            }
            
            // The signal name and JSON value pass through unchanged; how they are matched to a
            // waiting step is left to the invoker.
            var signalResult = await flowInvoker.SignalCoreAsync(sp, instanceRepo, definition, flow, signalName, signalValue);
            return signalResult;
        }

        /// <summary>
        /// Id-based signal delivery, chained into HandleInvocationRecordAsync like BeginAsync.
        /// </summary>
        public static async Task<FSharpResult<IEnumerable<FlowInvocationRecord>, IFlowRunError>> SignalAsync(this IFlowInvoker invoker, IServiceProvider sp, string instanceId, string signalName, JToken signalValue)
        {
            var ret = await SignalCoreAsync(invoker, sp, instanceId, signalName, signalValue).SelectMany(
                (r) => invoker.HandleInvocationRecordAsync(sp, r), 
                (r, records)=>records
            );
            return ret;
        }

        public static async Task<FSharpResult<IEnumerable<FlowInvocationRecord>, IFlowRunError>> SignalAsync(this IFlowInvoker invoker, IServiceProvider sp, IFlowInstanceRepo instanceRepo, FlowDefinition definition, FlowInstance instance, string signalName, JToken signalValue)
        {
            // Uses the caller's repo, definition and instance directly, then keeps only the
            // records from the follow-up handling.
            var ret = await invoker.SignalCoreAsync(sp, instanceRepo, definition, instance, signalName, signalValue).SelectMany(
                (r) => invoker.HandleInvocationRecordAsync(sp, r), 
                (r, records) => records
            );
            return ret;
        }
    }
}
