/*
 * Runs a flow instance step by step against its definition, keeping the instance's status and its
 * pending and blocking sets in step with what each fun does. BeginCoreAsync queues the entry fun
 * and re-runs setup for blocked funs. ResumeCoreAsync then drains the pending queue and settles
 * the instance as Blocked, Succeeded or Faulted. SignalCoreAsync hands an outside value to the fun
 * waiting on a named signal and settles the instance the same way, resuming again if new work was
 * queued. HandleInvocationRecordAsync follows the resulting stage across parent and child flows
 * and gathers every record produced on the way. The instance is persisted through the repository
 * after each change.
 */
namespace Brabevik.FunFlows.Flows 
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.Extensions.DependencyInjection;
    using Microsoft.Extensions.Logging;
    using Brabevik.FunFlows.Definitions ; 
    using Brabevik.FunFlows.Funs;
    using Brabevik.FunFlows.Storages;
    using Newtonsoft.Json.Linq;
    using Microsoft.FSharp.Core;
    using Brabevik.FSharpExtensions;
    public class FlowInvoker : IFlowInvoker 
    {
        /// <summary>
        /// Performs each fun's setup, execute and resume calls; this class decides when to call
        /// them and keeps the instance's status.
        /// </summary>
        readonly IFunInvoker _funInvoker ; 
        readonly ILogger<FlowInvoker> _logger;
        public FlowInvoker(IFunInvoker funInvoker, ILogger<FlowInvoker> logger)
        {
            _funInvoker = funInvoker ; 
            _logger = logger;
        }
        /// <summary>
        /// Start path for an instance. For a Pending instance it finds the entry fun, queues it and
        /// marks the instance Running; otherwise it goes straight to setup and resume. A definition
        /// with no fun matching EntryId gives FlowErr_NoEntry, and the instance is left Pending.
        /// </summary>
        public virtual async Task<FSharpResult<FlowInvocationRecord, IFlowRunError>> BeginCoreAsync(IServiceProvider sp, IFlowInstanceRepo storage, FlowDefinition definition, FlowInstance instance)
        {            
            // A new instance starts at the definition's entry step.
            if(instance.ExecutionStatus == FlowStatus.Pending){
                var entry = definition.Funs.FirstOrDefault(d => d.FunIdentifier == definition.EntryId);
                if(entry == null){
                    return FSharpResultFactory.ToErrResult<FlowInvocationRecord, IFlowRunError>(new FlowErr_NoEntry(instance.Id));
                }
                instance.PushPending(entry, false);
                instance.ExecutionStatus = FlowStatus.Running;
            }
            // Runs for every call, not only on first start, so funs still in the blocking set get
            // their setup again before any resume.
            await this.ResetupBlockedAsync(sp, definition, instance);
            return await this.ResumeCoreAsync(sp, storage, definition, instance);
        }
        /// <summary>
        /// Drains the pending queue, then returns a Blocked or Succeeded record, or an error. Any
        /// exception inside the run marks the instance Faulted instead of escaping.
        /// </summary>
        public virtual async Task<FSharpResult<FlowInvocationRecord, IFlowRunError>> ResumeCoreAsync(IServiceProvider sp, IFlowInstanceRepo storage, FlowDefinition definition, FlowInstance instance)
        {

            // Depends on the enum order: any status below Running has not been started.
            if(instance.ExecutionStatus < FlowStatus.Running ){
                return FSharpResult<FlowInvocationRecord, IFlowRunError>.NewError(new FlowErr_NotYetStarted(instance.Id));
            }
            if(instance.ExecutionStatus == FlowStatus.Succeeded || instance.ExecutionStatus == FlowStatus.Faulted ){
                return FSharpResult<FlowInvocationRecord, IFlowRunError>.NewError(new FlowErr_AlreadyCompleted(instance.Id, instance.ExecutionStatus)) ;
            }
            // With no pending work and no blockings, the loop is skipped and the instance is
            // marked Succeeded below.
            var hasPendings = instance.HasPendings();



            var hasBlocking = instance.HasBlockings() ; 
            if(!hasPendings && hasBlocking){
                // 此刻执行没有意义，这里为了兼容重构前的逻辑
                return FSharpResultFactory.ToErrResult<FlowInvocationRecord, IFlowRunError>(new FlowErr_AlreadyBlocked(instance.Id));
            }
            try
            {
                var wfCtx = new FlowExecutionContext(sp, sp.GetRequiredService<IFunResolver>(), definition, instance);

                // 把待执行列队执行完(即执行上一次未执行完的task)
                while(hasPendings){
                    // A null descriptor skips the fun call, but the instance is still saved and
                    // the queue checked again.
                    var d = instance.PeekPending(definition);
                    if(d != null){
                        // Removes any earlier blocking entry for this fun before it runs, so a fun
                        // that no longer waits cannot keep the instance in the blocking check
                        // after the loop.
                        instance.RemoveBlocking(d);
                        _logger.LogInformation("【Fun执行】FunId={funId}, 流程(DefName={defName}；DefId={defId})；实例={instId}；", d.FunIdentifier, definition.DisplayName, definition.Id, instance.Id);
                        await _funInvoker.InvokeExecuteAsync(wfCtx, d);
                    }
                    // Saves after every step, so a later call finds only the work still queued.
                    await storage.UpdateInstanceAsync(instance);
                    hasPendings = instance.HasPendings();
                }

                // The queue is empty here, so any remaining blocking entry means the flow must
                // wait.
                if(instance.HasBlockings()){
                    if(instance.ExecutionStatus != FlowStatus.Blocked ){
                        instance.ExecutionStatus = FlowStatus.Blocked;     
                        await storage.UpdateInstanceAsync(instance);
                    }
                    // If a sub-call is outstanding, the stage carries it so
                    // HandleInvocationRecordAsync can start the child flow. Otherwise the flow
                    // waits for an outside signal.
                    var stage = instance.HasSubCallings() ? 
                        FlowRunningStageFactory.SubCalling(instance.PeekSubCalling()) 
                        : FlowRunningStageFactory.SelfBlocked();      
                    return FSharpResultFactory.ToOkResult<FlowInvocationRecord, IFlowRunError>(new FlowInvocationRecord(definition, instance, stage));
                }else {                                        
                    _logger.LogInformation("【流程成功】流程(DefName={defName},DefId={defId})；实例={instId}", definition.DisplayName ,definition.Id, instance.Id);
                    instance.ExecutionStatus = FlowStatus.Succeeded ; 
                    instance.SucceededAt = DateTime.UtcNow;
                    await storage.UpdateInstanceAsync(instance);

                    var stage = FlowRunningStageFactory.Succeeded();
                    return FSharpResultFactory.ToOkResult<FlowInvocationRecord, IFlowRunError>(new FlowInvocationRecord(definition, instance, stage));
                }
            }catch(Exception ex ){
                _logger.LogInformation("【流程失败】流程(DefName={defName},DefId={defId})；实例={instId}；异常={exMsg}。\r\n堆栈={exStackTrace}", definition.DisplayName, definition.Id, instance.Id, ex.Message ,ex.StackTrace);

                // Failures from funs and from storage both land here, and the instance is
                // persisted as Faulted with the message and failure time.
                instance.ExecutionStatus = FlowStatus.Faulted ; 
                instance.ExceptionMsg = ex.Message ; 
                instance.FailedAt = DateTime.UtcNow;
                
                await storage.UpdateInstanceAsync(instance);
                // The error text is the message followed by the stack trace, so the caller gets
                // more detail than the stored ExceptionMsg.
                return FSharpResultFactory.ToErrResult<FlowInvocationRecord, IFlowRunError>(new FlowErr_RuntimeErr(instance.Id, ex.Message + "\r\n" + ex.StackTrace)) ; 
            }            
        }

        public virtual async Task<FSharpResult<FlowInvocationRecord, IFlowRunError>> SignalCoreAsync(IServiceProvider sp, IFlowInstanceRepo storage, FlowDefinition definition, FlowInstance instance, string signalName, JToken signalValue)
        {
            // A finished instance waits for nothing, so it answers as ResumeCoreAsync does.
            if(instance.ExecutionStatus == FlowStatus.Succeeded || instance.ExecutionStatus == FlowStatus.Faulted ){
                return FSharpResult<FlowInvocationRecord, IFlowRunError>.NewError(new FlowErr_AlreadyCompleted(instance.Id, instance.ExecutionStatus)) ;
            }
            // IsWaitForSignal also hands back the waiting fun's descriptor through the out
            // parameter.
            if(!instance.IsWaitForSignal(signalName, definition, out var fun )){
                // Lists each distinct signal name in the blocking set, for the error. For example,
                // two blockings both waiting on "approve" give the list ["approve"].
                var signalNames = instance.Blockings.Values.Select(i=>i.SignalName).Distinct().ToList();
                return FSharpResult<FlowInvocationRecord, IFlowRunError>.NewError(new FlowErr_NotWaitForSignal(instance.Id, signalName, signalNames)) ; 
            }

            this._logger.LogInformation("【Fun恢复】FunId={funId}。流程(DefName={defName}；DefId={defId})；实例={instId}；", fun.FunIdentifier, definition.DisplayName, definition.Id, instance.Id);
            var wfCtx = new FlowExecutionContext(sp, sp.GetRequiredService<IFunResolver>(), definition, instance);
            await this._funInvoker.InvokeResumeAsync(wfCtx, fun, signalValue);

            // Saved right after the resume, before the status is settled, so the fun's own changes
            // are stored even if a later step fails.
            await storage.UpdateInstanceAsync(instance);

            // Statuses below Succeeded mean the resumed fun neither finished nor faulted the flow.
            if(instance.ExecutionStatus < FlowStatus.Succeeded ){
                if(!instance.HasPendings()){
                    if(instance.HasBlockings()){
                        if(instance.ExecutionStatus != FlowStatus.Blocked){
                            instance.ExecutionStatus = FlowStatus.Blocked;
                            await storage.UpdateInstanceAsync(instance);
                        }
                        var stage = instance.HasSubCallings() ? 
                            FlowRunningStageFactory.SubCalling(instance.PeekSubCalling()) : FlowRunningStageFactory.SelfBlocked();  // 还是要等待完成

                        return FSharpResultFactory.ToOkResult<FlowInvocationRecord, IFlowRunError>(new FlowInvocationRecord(definition, instance, stage));
                    }else {
                        this._logger.LogInformation("【流程成功】流程(名称={defName},定义={defId})；实例={instId}", definition.DisplayName, definition.Id, instance.Id);

                        instance.ExecutionStatus = FlowStatus.Succeeded;
                        instance.SucceededAt = DateTime.UtcNow;
                        await storage.UpdateInstanceAsync(instance);
                        
                        var stage = FlowRunningStageFactory.Succeeded() ; 
                        return FSharpResultFactory.ToOkResult<FlowInvocationRecord, IFlowRunError>(new FlowInvocationRecord(definition, instance, stage));
                    }

                    
               }else {
                   // 本来流程在锁定状态，外部信号恢复以后没有结束也没有锁定 即又可以执行了。
                   return await this.ResumeCoreAsync(sp, storage, definition, instance) ; 
               }
            }else {
                // The resume itself finished the flow. Success is reported as AlreadyCompleted,
                // and any other terminal status as RuntimeErr with the stored message, or an empty
                // one if none was stored.
                if(instance.ExecutionStatus == FlowStatus.Succeeded){
                    return FSharpResultFactory.ToErrResult<FlowInvocationRecord, IFlowRunError>(new FlowErr_AlreadyCompleted(instance.Id, instance.ExecutionStatus)) ;                         
                }else {
                    return FSharpResultFactory.ToErrResult<FlowInvocationRecord, IFlowRunError>(new FlowErr_RuntimeErr(instance.Id, instance.ExceptionMsg ?? "")) ;
                }
            }
        }

        /// <summary>
        /// Expands one record into the chain of records it leads to. A self-blocked record comes
        /// back alone. A sub-calling record starts or follows the child. A succeeded record signals
        /// the parent if there is one. Any other stage type throws.
        /// </summary>
        public virtual async Task<FSharpResult<IEnumerable<FlowInvocationRecord>, IFlowRunError>> HandleInvocationRecordAsync(IServiceProvider sp, FlowInvocationRecord record)
        {
            if(record.Stage is IFlowRunningStage.SelfBlockedRunningStage ){                
                return FSharpResultFactory.ToOkResult<IEnumerable<FlowInvocationRecord>, IFlowRunError>(new List<FlowInvocationRecord>{ new FlowInvocationRecord(record.Definition, record.Instance, record.Stage)});
            }
            if( record.Stage is IFlowRunningStage.SubCallingStage sc ){    
                // The caller's own record comes first, so the returned list stays in run order.
                var records = new List<FlowInvocationRecord>{new FlowInvocationRecord(record.Definition, record.Instance, sc)}; 
                return await this.HandleSubCallingStateAsync(sp,records, sc) ;
                
            }
            if( record.Stage is IFlowRunningStage.SucceededStage ){
                return await this.HandleSucceededStateAsync(sp, record, record.Instance) ;
            }
            throw new NotImplementedException($"未预料到的运行阶段类型={record.Stage.GetType()}");
        }
        /// <summary>
        /// Loads the child instance named by the sub-call and then its definition, and starts the
        /// child. The lambdas give the errors used when either lookup comes back null. The result
        /// is the given records followed by the child's records.
        /// </summary>
        protected virtual async Task<FSharpResult<IEnumerable<FlowInvocationRecord>, IFlowRunError>> HandleSubCallingStateAsync(IServiceProvider sp, IEnumerable<FlowInvocationRecord> records, IFlowRunningStage.SubCallingStage sc)
        {                
            var instanceRepo = sp.GetRequiredService<IFlowInstanceRepo>() ;
            var definitionRepo = sp.GetRequiredService<IFlowDefinitionRepo>();
            var subInstanceId = sc.SubInstanceId; 
            return await (
                from subInstance in instanceRepo.GetByIdAsync(subInstanceId)
                    .MapNullableToResult<FlowInstance, IFlowRunError>(()=> new FlowErr_RuntimeErr(subInstanceId, "指定的子流程实例不存在"))
                let subDefinitionId = subInstance.DefinitionId
                from subDefinition in definitionRepo.GetByIdAsync(subDefinitionId)
                    .MapNullableToResult<FlowDefinition, IFlowRunError>(()=> new FlowErr_RuntimeErr(subInstanceId, $"子流程定义不存在(定义id={subDefinitionId})"))
                from subRecords in this.StartSubFlowAsync(sp, subDefinition, subInstance, sc)
                let list = records.Concat(subRecords)
                select list);
        }
        /// <summary>
        /// Any error from beginning the child is passed up unchanged. Otherwise the child's record
        /// goes back through HandleInvocationRecordAsync, so a child that itself blocks, sub-calls
        /// or succeeds is followed further.
        /// </summary>
        async Task<FSharpResult<IEnumerable<FlowInvocationRecord>, IFlowRunError>> StartSubFlowAsync(IServiceProvider sp, FlowDefinition subDefinition, FlowInstance subInstance, IFlowRunningStage.SubCallingStage sc){            
            var result = await this.BeginSubFlowIfPendingAsync(sp,subDefinition, subInstance, sc) ;
            if(result.IsError ){
                return FSharpResultFactory.ToErrResult<IEnumerable<FlowInvocationRecord>, IFlowRunError>(result.ErrorValue);
            }
            var subRecord = result.ResultValue;
            return await this.HandleInvocationRecordAsync(sp, subRecord);
        }
        /// <summary>
        /// Builds the records that follow a flow's success. A root flow returns only its own
        /// record. A child signals its parent under SubFlowFun.SignalName with its own id as the
        /// value, then follows the parent's record. For example, parent P calling child C gives [P
        /// sub-calling, C succeeded, P succeeded] once P finishes after the signal.
        /// </summary>
        protected virtual async Task<FSharpResult<IEnumerable<FlowInvocationRecord>, IFlowRunError>> HandleSucceededStateAsync(IServiceProvider sp, FlowInvocationRecord record, FlowInstance subInstance)
        {
            var ownRecords = new List<FlowInvocationRecord>{record} ; 
            // is sub invoke
            if(!subInstance.HasParent()){
                return FSharpResultFactory.ToOkResult<IEnumerable<FlowInvocationRecord>, IFlowRunError>(ownRecords);
            }

            var signalValue = JToken.FromObject(subInstance.Id);
            var r = await this.SignalCoreAsync(sp, subInstance.ParentId , SubFlowFun.SignalName, signalValue);
            if(r.IsError ){
                return FSharpResultFactory.ToErrResult<IEnumerable<FlowInvocationRecord>, IFlowRunError>(r.ErrorValue);
            }
            var parentRecord = r.ResultValue;
            var parentRecords = await this.HandleInvocationRecordAsync(sp, parentRecord);
            if(parentRecords.IsError){
                return FSharpResultFactory.ToErrResult<IEnumerable<FlowInvocationRecord>, IFlowRunError>(parentRecords.ErrorValue);
            }
            // Puts the child's record first and the parent's records after it, so the list stays
            // in run order.
            var records = ownRecords.Concat(parentRecords.ResultValue);
            return FSharpResultFactory.ToOkResult<IEnumerable<FlowInvocationRecord>, IFlowRunError>(records);
        }

        /// <summary>
        /// Calls setup again, with a null argument, for each fun in the blocking set. It uses the
        /// descriptor stored with the blocking entry, or else the definition's fun whose id matches
        /// the key.
        /// </summary>
        public virtual async Task ResetupBlockedAsync(IServiceProvider sp,  FlowDefinition definition, FlowInstance instance)
        {
            var wfCtx = new FlowExecutionContext(sp, sp.GetRequiredService<IFunResolver>(), definition, instance);
            foreach(var kvp in instance.Blockings){
                var fun = kvp.Value.Descriptor ?? definition.Funs.FirstOrDefault(d=>d.FunIdentifier == kvp.Key);
                // Blocking entries with no stored descriptor and no matching fun in the definition
                // are skipped without an error.
                if(fun == null ) continue;
                this._logger.LogInformation("【Fun安装】FunId={funId}, 流程(DefName={defName}；DefId={defId})；实例={instId}；", fun.FunIdentifier ,definition.DisplayName ,definition.Id, instance.Id);
                await _funInvoker.InvokeSetupAsync(wfCtx, fun, null);
            }
        }

        async Task<FSharpResult<FlowInvocationRecord, IFlowRunError>> BeginSubFlowIfPendingAsync(IServiceProvider sp, FlowDefinition subDefinition, FlowInstance subInstance, IFlowRunningStage.SubCallingStage sc){

            // Only a Pending child is begun. A child already past Pending is returned as a record
            // paired with the caller's sub-calling stage.
            if(subInstance.ExecutionStatus == FlowStatus.Pending ){
                return await this.BeginCoreAsync(sp, subInstance.Id);
            }
            return FSharpResultFactory.ToOkResult<FlowInvocationRecord, IFlowRunError>(new FlowInvocationRecord(subDefinition, subInstance, sc));
        }

    }
}
