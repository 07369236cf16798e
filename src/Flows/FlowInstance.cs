using System.Diagnostics.CodeAnalysis;
using Brabevik.FSharpExtensions;
using Brabevik.FunFlows.Definitions;
using Brabevik.FunFlows.Utils;
using Microsoft.FSharp.Core;
using Newtonsoft.Json.Linq;

namespace Brabevik.FunFlows.Flows;

/// <summary>
/// The order matters: the invoker compares statuses with &lt;.
/// </summary>
public enum FlowStatus
{
    Pending,
    Running,
    Blocked,
    Succeeded,
    Faulted
}

/// <summary>
/// A waiting step: Descriptor is null unless the full descriptor was cached, and the step is then
/// looked up in the definition by its id.
/// </summary>
public record BlockedItem(string SignalName, FunDescriptor? Descriptor);

public class FlowInstance
{
    public string Id { get; set; } = null!;
    public string? Code { get; set; }
    public string DefinitionId { get; set; } = null!;
    public string? DefinitionName { get; set; }
    public string? DefinitionVersion { get; set; }
    public string? DefinitionArea { get; set; }
    public string? DefinitionKind { get; set; }
    public FlowStatus ExecutionStatus { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset? SucceededAt { get; set; }
    public DateTimeOffset? FailedAt { get; set; }
    public string? ExceptionMsg { get; set; }
    public string? ParentId { get; set; }
    public string? RootId { get; set; }
    public Guid RowVersion { get; set; }

    /// <summary>
    /// Steps to run, the newest last; it runs first.
    /// </summary>
    public ListedStack<IFunDescriptorRef> Pendings { get; set; } = new();

    /// <summary>
    /// Waiting steps by step id.
    /// </summary>
    public Dictionary<string, BlockedItem> Blockings { get; set; } = new();

    /// <summary>
    /// Ids of the child instances that SubFlowFun started and still waits for, the newest last.
    /// </summary>
    public ListedStack<string> SubCallings { get; set; } = new();

    /// <summary>
    /// Recorded results: step id, then record key.
    /// </summary>
    public Dictionary<string, Dictionary<string, JToken>> StepResults { get; set; } = new();

    public bool HasPendings() => this.Pendings.Count > 0;

    /// <summary>
    /// Gives the next step without removing it. An entry whose step can be found nowhere is
    /// dropped, and null is returned.
    /// </summary>
    public FunDescriptor? PeekPending(FlowDefinition definition)
    {
        if (!this.HasPendings())
        {
            return null;
        }
        var descriptor = this.Pendings.Peek().Match(idRef => FindFun(definition, idRef.FunIdentifier), d => d);
        if (descriptor == null)
        {
            this.Pendings.RemoveAt(this.Pendings.Count - 1);
        }
        return descriptor;
    }

    public void PushPending(FunDescriptor descriptor, bool cacheFunDescriptor)
    {
        this.Pendings.Push(cacheFunDescriptor ? descriptor : new FunIdRef(descriptor.FunIdentifier));
    }

    /// <summary>
    /// Pushed in reverse, so the list runs in its own order.
    /// </summary>
    public void PushPendings(IList<FunDescriptor> descriptors, bool cacheFunDescriptor)
    {
        foreach (var descriptor in descriptors.Reverse())
        {
            this.PushPending(descriptor, cacheFunDescriptor);
        }
    }

    /// <summary>
    /// Removes the newest pending entry of that step.
    /// </summary>
    public void RemovePending(FunDescriptor descriptor)
    {
        var idx = this.Pendings.FindLastIndex(p => p.FunIdentifier == descriptor.FunIdentifier);
        if (idx >= 0)
        {
            this.Pendings.RemoveAt(idx);
        }
    }

    public bool HasBlockings() => this.Blockings.Count > 0;

    public void BlockFun(FunDescriptor descriptor, string signalName, bool cacheFunDescriptor)
    {
        this.Blockings[descriptor.FunIdentifier] = new BlockedItem(signalName, cacheFunDescriptor ? descriptor : null);
    }

    public void RemoveBlocking(FunDescriptor descriptor)
    {
        this.Blockings.Remove(descriptor.FunIdentifier);
    }

    /// <summary>
    /// True when a waiting step waits for signalName; descriptor is that step.
    /// </summary>
    public bool IsWaitForSignal(string signalName, FlowDefinition definition, [NotNullWhen(true)] out FunDescriptor? descriptor)
    {
        var blocking = this.Blockings.FirstOrDefault(b => b.Value.SignalName == signalName);
        descriptor = blocking.Value == null ? null : blocking.Value.Descriptor ?? FindFun(definition, blocking.Key);
        return descriptor != null;
    }

    public void PushSubCalling(string subInstanceId) => this.SubCallings.Push(subInstanceId);

    public string PeekSubCalling() => this.SubCallings.Peek();

    public void RemoveSubCalling(string subInstanceId) => this.SubCallings.Remove(subInstanceId);

    public bool HasSubCallings() => this.SubCallings.Count > 0;

    public bool HasParent() => !string.IsNullOrEmpty(this.ParentId);

    public void SetStepResult(string stepId, string key, JToken value)
    {
        if (!this.StepResults.TryGetValue(stepId, out var records))
        {
            records = new Dictionary<string, JToken>();
            this.StepResults[stepId] = records;
        }
        records[key] = value;
    }

    public FSharpResult<JToken, string> GetStepResultAsResult(string stepId, string key)
    {
        if (this.StepResults.TryGetValue(stepId, out var records) && records.TryGetValue(key, out var value))
        {
            return FSharpResultFactory.ToOkResult<JToken, string>(value);
        }
        return FSharpResultFactory.ToErrResult<JToken, string>($"Step({stepId})中没有Key={key}的结果");
    }

    private static FunDescriptor? FindFun(FlowDefinition definition, string funId)
        => definition.Funs.FirstOrDefault(d => d.FunIdentifier == funId);
}
