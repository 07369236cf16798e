/*
 * Runs one step of a flow instance and applies its result to the instance. Each call builds a
 * fresh execution context and lets the descriptor activate the step object. It then runs the
 * step's ExecuteAsync or ResumeAsync and removes the descriptor from the instance's pending or
 * blocking set. HandleResultAsync then turns the result into instance changes: a suspend blocks a
 * descriptor under a signal name, and a next pushes the transition targets as pending. A goto or a
 * recur pushes one descriptor as pending.
 */
namespace Brabevik.FunFlows.Funs;
using Microsoft.Extensions.Logging;
using Brabevik.FunFlows.Utils;
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using System.Linq;
using System.Linq.Expressions;
using Newtonsoft.Json.Linq;
using System.Collections.Immutable;
using Brabevik.FunFlows.Storages;
using Brabevik.FunFlows.Flows;
using Brabevik.FunFlows.Definitions;

public class FunInvoker : IFunInvoker{
    private readonly ILogger<FunInvoker> _logger;
    public FunInvoker(ILogger<FunInvoker> logger){
        _logger = logger;
    }

    /// <summary>
    /// Shared first stage of both entry points; signalValue stays null on the execute path and
    /// carries the incoming signal on the resume path. The context is returned alongside the step
    /// object so the later call and the result handling use that same context.
    /// </summary>
    public async Task<FunSetupRecord> InvokeSetupAsync(FlowExecutionContext wfCtx, FunDescriptor descriptor, JToken signalValue = null)
    {
        var ctx = new FunExecutionContext(wfCtx, signalValue);
        var fun = await descriptor.ActivateAsync(ctx);
        return new FunSetupRecord(ctx, fun);
    }

    public async Task<IFunResult> InvokeExecuteAsync(FlowExecutionContext wfCtx, FunDescriptor descriptor)
    {
        var setup = await InvokeSetupAsync(wfCtx, descriptor);
        var fun = setup.Fun;
        var ctx = setup.FunExecutionContext;
        var result = await fun.ExecuteAsync(ctx);
        // Removal runs before the result is applied, so a result that re-queues or re-blocks this
        // same descriptor, such as a Recur or a self-Suspend, is added after the old entry is
        // gone.
        ctx.Instance.RemovePending(descriptor);
        await HandleResultAsync(wfCtx, descriptor, fun, result);
        return result;
    }

    public async Task<IFunResult> InvokeResumeAsync(FlowExecutionContext wfCtx, FunDescriptor descriptor, JToken signalValue)
    {
        var setup = await InvokeSetupAsync(wfCtx, descriptor, signalValue);
        var fun = setup.Fun;
        var ctx = setup.FunExecutionContext;
        var result = await fun.ResumeAsync(ctx);
        // A resumed step was put in the blocking set by an earlier SuspendResult, so it is removed
        // from there rather than from the pending set.
        ctx.Instance.RemoveBlocking(descriptor);
        await HandleResultAsync(wfCtx, descriptor, fun, result);
        return result;
    }

    /// <summary>
    /// Any result type not matched below, including a null result, throws; for null the message
    /// shows an empty type.
    /// </summary>
    private async Task HandleResultAsync(FlowExecutionContext wfCtx, FunDescriptor descriptor, IFun fun, IFunResult result){
        switch(result){
            case SuspendResult suspend:
                if(suspend.FunDescriptor == null){
                    throw new Exception("流程异常:当前流程所挂起的活动描述为NULL!");
                }
                // ExitAsync is skipped when the step suspends itself and runs only when the
                // suspend names a different step, so a self-suspending step is not exited before
                // it resumes.
                if(suspend.FunDescriptor.FunIdentifier != descriptor.FunIdentifier){
                    await descriptor.ExitAsync(wfCtx.Instance, fun);
                }
                wfCtx.Instance.BlockFun(suspend.FunDescriptor, suspend.SignalName, suspend.CacheFunDescriptor);
                _logger.LogInformation("【流程推进】【Fun挂起】FunId={funId},FunName={descriptorName},等待信号={signalName}。流程=({defName}, Id={instId})",
                    suspend.FunDescriptor.FunIdentifier, suspend.FunDescriptor.DisplayName, suspend.SignalName, wfCtx.Definition.DisplayName, wfCtx.Instance.Id);
                break;
            case NextResult next:
                await descriptor.ExitAsync(wfCtx.Instance, fun);
                // With null or empty targets the step still exits, but nothing is queued and
                // nothing is logged.
                if(next.Targets != null && next.Targets.Count > 0){ 
                    wfCtx.Instance.PushPendings(next.Targets, false);
                    _logger.LogInformation("【流程推进】【Fun入栈】FunId={funId},Name={descriptorName}; 转换条件={conditions}。流程=({defName}, Id={instId})",
                        string.Join(",", next.Targets.Select(a => a.FunIdentifier)), string.Join(",", next.Targets.Select(a => a.DisplayName)), string.Join(",", next.Conditions), wfCtx.Definition.DisplayName, wfCtx.Instance.Id);
                }
                break;
            case GotoResult c:
                await descriptor.ExitAsync(wfCtx.Instance, fun);
                // A null descriptor exits the current step without queuing anything.
                if(c.Descriptor != null){
                    wfCtx.Instance.PushPending(c.Descriptor, c.CacheFunDescriptor);
                    _logger.LogInformation("【流程推进】【Fun跳转】：直接跳转活动FunId={ids}, Names={actNames}。流程=({defName}, Id={instId})",
                        string.Join(",", new string[]{c.Descriptor.FunIdentifier}), string.Join(",", new string[]{c.Descriptor.DisplayName}), wfCtx.Definition.DisplayName, wfCtx.Instance.Id);
                }
                break;

            case RecurResult recur:
                await descriptor.ExitAsync(wfCtx.Instance, fun);
                // The pushed descriptor comes from the result, while the log line below reports
                // the current descriptor.
                wfCtx.Instance.PushPending(recur.FunDescriptor, recur.CacheFunDescriptor);
                _logger.LogInformation("【流程推进】【Fun递归】：FunId={funId},Name={descriptorName}。流程=({defName}, Id={instId})",
                    descriptor.FunIdentifier, descriptor.DisplayName, wfCtx.Definition.DisplayName, wfCtx.Instance.Id);
                break;
            default:
                throw new Exception($"未预料到的{nameof(IFunResult)}实现类型={result?.GetType()}！");
        }
    }
}
