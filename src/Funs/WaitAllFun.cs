/*
 * Join step that waits until every expected condition has been received. Received conditions are
 * kept as a string list in the instance's step results, and SetDone adds to that list. Execute and
 * Resume both read the list. When every entry of Expects is present they return the default next
 * result. Otherwise they publish a WaitFunNotification and suspend under SIGNAL_NAME.
 */
namespace Brabevik.FunFlows.Funs;

using Brabevik.FunFlows.Flows;
using Brabevik.FunFlows.Utils;
using Brabevik.FunFlows.Funs;
using Brabevik.FunFlows.Definitions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MediatR;

public class WaitAllFun : FunBase{
    public const string SIGNAL_NAME = "__WAIT_ALL__";
    public const string RecordKey_ReceivedCondition = "ReceivedConditions";
    private readonly IMediator _mediator;
    public WaitAllFun(IMediator mediator){
        _mediator = mediator;
    }

    public IList<string> Expects {get;set;} = new List<string>();

    /// <summary>
    /// 是否应该进行处理
    /// </summary>
    public override async Task<IFunResult> ExecuteAsync(FunExecutionContext context){
        var calledData = this.GetDones(context.Instance);
        if(this.CheckAllConditions(calledData)){
            return this.Next(context);
        }
        await _mediator.Publish(new WaitFunNotification{
            FunId = this.GetIdentifier(), SignalName = SIGNAL_NAME, ExpectedConditions = this.Expects, CurrentConditions = new List<string>()});
        return this.Suspend(context, SIGNAL_NAME);
    }

    public override async Task<IFunResult> ResumeAsync(FunExecutionContext context){
        // 判断是否已经收集了全部的条件
        var calledData = this.GetDones(context.Instance);
        // Resume re-checks the stored list, so a signal that arrives before all conditions are in
        // only re-suspends the step.
        if(!this.CheckAllConditions(calledData)){
            await _mediator.Publish(new WaitFunNotification{
                        FunId = this.GetIdentifier(), SignalName = SIGNAL_NAME, ExpectedConditions = this.Expects, CurrentConditions = calledData});
            return this.Suspend(context, SIGNAL_NAME);
        }else{
            return this.Next(context);
        }
    }

    /// <summary>
    /// The count check is a shortcut. With Expects [a, b], dones [a] fails on count, while dones
    /// [a, c] passes the count check and then fails because b is missing. An empty Expects always
    /// passes.
    /// </summary>
    private bool CheckAllConditions(IList<string> dones){
        if(dones.Count < this.Expects.Count){
            return false;
        }
        return this.Expects.All(c => dones.Contains(c));
    }

    /// <summary>
    /// Without a stored step result the list starts empty; the returned list is a new copy, so
    /// changes to it are not saved.
    /// </summary>
    public List<string> GetDones(FlowInstance instance){
        var ret = instance.GetStepResultAsResult(this.GetIdentifier(), RecordKey_ReceivedCondition);
        if(!ret.IsError){
            return ret.ResultValue.ToObject<List<string>>();
        }
        return new List<string>();
    }

    /// <summary>
    /// Adding a condition twice has no effect and does not rewrite the step result; otherwise the
    /// extended list is stored back under RecordKey_ReceivedCondition.
    /// </summary>
    public List<string> SetDone(FlowInstance instance, string item){
        var dones = this.GetDones(instance);
        if(dones.Contains(item)){
            return dones;
        }
        dones.Add(item);
        instance.SetStepResult(this.GetIdentifier(), RecordKey_ReceivedCondition, Newtonsoft.Json.Linq.JToken.FromObject(dones));
        return dones;
    }
}
