/*
 * Starts a child flow and waits for it to report back. Execute loads the child definition and
 * creates and stores a new child instance. It records the child id on the parent instance, saves
 * the parent and suspends under SignalName. Resume expects the child instance id as its signal
 * value. A match with the recorded id clears the sub-call and moves on through the default next
 * transition; a mismatch is logged and the step suspends again under the same signal.
 */
namespace Brabevik.FunFlows.Funs;
using System;
using System.Threading.Tasks;
using Brabevik.FunFlows.Flows;
using Brabevik.FunFlows.Utils;
using Brabevik.FunFlows.Definitions;
using Brabevik.FunFlows.Storages;
using Microsoft.Extensions.Logging;

public class SubFlowFun : FunBase
{
    private readonly IFlowDefinitionRepo _definitionRepo;
    private readonly IFlowInstanceRepo _instanceRepo;
    private readonly IFlowFactory _flowFactory;
    private readonly IFlowInvoker _flowInvoker;
    private readonly ILogger<SubFlowFun> _logger;
    public const string SignalName = "SubFlowFun";
    public const string RecordKey_SubFlowInstanceId = "RecordKey_SubFlowInstanceId";
    public SubFlowFun(
        IFlowDefinitionRepo definitionRepo, IFlowInstanceRepo instanceRepo,
        IFlowFactory flowFactory, IFlowInvoker flowInvoker, ILogger<SubFlowFun> logger)
    {
        this._definitionRepo = definitionRepo;
        this._instanceRepo = instanceRepo;
        this._flowFactory = flowFactory;
        this._flowInvoker = flowInvoker;
        this._logger = logger;
    }

    [Input]
    public string SubFlowDefinitionId { get; set; }

    public override async Task<IFunResult> ExecuteAsync(FunExecutionContext context)
    {
        var funid = this.GetIdentifier();
        if(string.IsNullOrEmpty(SubFlowDefinitionId)){
            throw new Exception($"{SignalName}未配置{nameof(SubFlowDefinitionId)}属性(FunId={funid})");
        }
        // A missing child definition fails the step before any instance is created.
        var subDefinition = await _definitionRepo.GetByIdAsync(SubFlowDefinitionId)
            ?? throw new Exception($"{SignalName}未能找到子流程定义(DefId={SubFlowDefinitionId})，当前FunId={funid}");
        // The child gets a new random id and is given the parent instance id.
        var subInstance = await _flowFactory.CreateNewInstanceAsync(_instanceRepo, subDefinition, Guid.NewGuid().ToString(), context.Instance.Id);
        await _instanceRepo.AddInstanceAsync(subInstance);
        context.Instance.PushSubCalling(subInstance.Id);
        // The child id is written as a step result before the parent is saved below, so the
        // persisted parent holds the value that ResumeAsync compares against.
        SetSubInstanceStepResult(context, subInstance.Id);
        await _instanceRepo.UpdateInstanceAsync(context.Instance);
        _logger.LogInformation("【子调用】【子调用入栈】子流程定义DefId={defId}，子流程实例Id={subInstanceId}；父流程实例={insId}，由父流程FunId={funId}触发",
            subDefinition.Id, subInstance.Id, context.Instance.Id, funid);
        return this.Suspend(context, SignalName);
    }

    private void SetSubInstanceStepResult(FunExecutionContext context, string subInstanceId){
        var value = Newtonsoft.Json.Linq.JToken.FromObject(subInstanceId);
        context.Instance.SetStepResult(this.GetIdentifier(), RecordKey_SubFlowInstanceId, value);
    }
    
    /// <summary>
    /// Returns null when no id was recorded, so any signal then counts as a mismatch and the step
    /// re-suspends.
    /// </summary>
    private string GetSubInstanceStepResult(FunExecutionContext context){
        var resultRes = context.Instance.GetStepResultAsResult(this.GetIdentifier(), RecordKey_SubFlowInstanceId);
        if(resultRes.IsError){
            return null;
        }
        return resultRes.ResultValue?.ToObject<string>();
    }

    public override Task<IFunResult> ResumeAsync(FunExecutionContext context)
    {
        var instance = context.Instance;
        // A null signal value gives null and hits the throw below, as does an empty string.
        var subInstanceId = context.SignalValue?.ToObject<string>();
        if(string.IsNullOrEmpty(subInstanceId)){
            throw new Exception($"{SignalName}({this.GetIdentifier()})未为{nameof(ResumeAsync)}提供输入信号值，应传入子流程Id");
        }
        var expectValue = GetSubInstanceStepResult(context);
        if(expectValue != subInstanceId){
            _logger.LogError("【子调用】【子调用失败】子流程Id不符(期望={expected}，实际={input})。相应父流程Id={insId}！", expectValue, subInstanceId, instance.Id);
            // Suspending again blocks this step under the same signal, so a later signal carrying
            // the right id can still resume it.
            return Task.FromResult(this.Suspend(context, SignalName));
        }
        context.Instance.RemoveSubCalling(subInstanceId);
        _logger.LogInformation("【子调用】【子调用完成】子流程实例Id={subInstanceId}；父流程实例={insId}", expectValue, instance.Id);
        // Uses the "__AUTO_NEXT__" condition to pick the transitions that follow.
        return Task.FromResult(this.Next(context));
    }
}
