/*
 * Shared run contracts. FlowExecutionContext carries the services, step resolver, definition and
 * instance of one run, and each invocation ends in a FlowInvocationRecord naming the stage where
 * it stopped, built through FlowRunningStageFactory. The invoker, factory and serializer
 * interfaces work on these types, and results travel as F# Result values whose error side is an
 * IFlowRunError.
 */
using Brabevik.FunFlows.Definitions;
using Brabevik.FunFlows.Funs;
using Brabevik.FunFlows.Storages;
using Microsoft.FSharp.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Brabevik.FunFlows.Flows;

public record FlowExecutionContext(IServiceProvider ServiceProvider, IFunResolver FunResolver, FlowDefinition Definition, FlowInstance Instance);

/// <summary>
/// Has no members; the tests tell errors apart by their concrete types, such as FlowErr_NoEntry or
/// FlowErr_AlreadyCompleted.
/// </summary>
public interface IFlowRunError
{
}

public record FlowInvocationRecord(FlowDefinition Definition, FlowInstance Instance, IFlowRunningStage Stage);

/// <summary>
/// Where a run stopped: waiting for an outside signal, waiting for a child instance, or done.
/// </summary>
public interface IFlowRunningStage
{
    public record SelfBlockedRunningStage : IFlowRunningStage;

    public record SubCallingStage(string SubInstanceId) : IFlowRunningStage;

    public record SucceededStage : IFlowRunningStage;
}

public static class FlowRunningStageFactory
{
    public static IFlowRunningStage SelfBlocked() => new IFlowRunningStage.SelfBlockedRunningStage();

    public static IFlowRunningStage SubCalling(string subInstanceId) => new IFlowRunningStage.SubCallingStage(subInstanceId);

    public static IFlowRunningStage Succeeded() => new IFlowRunningStage.SucceededStage();
}

public interface IFlowInvoker
{
    Task<FSharpResult<FlowInvocationRecord, IFlowRunError>> BeginCoreAsync(IServiceProvider sp, IFlowInstanceRepo storage, FlowDefinition definition, FlowInstance instance);

    Task<FSharpResult<FlowInvocationRecord, IFlowRunError>> SignalCoreAsync(IServiceProvider sp, IFlowInstanceRepo storage, FlowDefinition definition, FlowInstance instance, string signalName, JToken signalValue);

    /// <summary>
    /// Returns a sequence of records, the same shape that the begin and signal calls in the example
    /// print.
    /// </summary>
    Task<FSharpResult<IEnumerable<FlowInvocationRecord>, IFlowRunError>> HandleInvocationRecordAsync(IServiceProvider sp, FlowInvocationRecord record);
}

public interface IFlowFactory
{
    Task<FlowDefinition> CreateNewDefinitionAsync(string definitionId, string name, string version, string kind, string? code = null, string? area = null);

    Task<FlowInstance> CreateNewInstanceAsync(IFlowInstanceRepo repo, FlowDefinition definition, string id, string? parentId, string? code = null);
}

public interface IFlowDefinitionSerde
{
    string Serialize(FlowDefinition definition);

    FlowDefinition? Deserialize(string str);

    /// <summary>
    /// The tests show it reading the definition held under the property defPropName of a larger
    /// document, and giving null when that property is absent.
    /// </summary>
    FlowDefinition? Deserialize(JsonTextReader reader, string defPropName);
}
