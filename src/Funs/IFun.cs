/*
 * Step contracts. An IFun object is resolved from its FunDescriptor, then set up, executed, or
 * resumed with a signal value carried in FunExecutionContext. Each of these returns an IFunResult
 * whose kind is next, goto, recur or suspend. FunBase supplies a no-op setup and reads the step id
 * from Descriptor. IFunKindMapper maps a descriptor's kind string to a CLR type, and IFunInvoker
 * runs the setup, execute and resume phases for a descriptor within a flow context.
 */
using Brabevik.FunFlows.Definitions;
using Brabevik.FunFlows.Flows;
using Newtonsoft.Json.Linq;

namespace Brabevik.FunFlows.Funs;

/// <summary>
/// A step. Descriptor is set when the step object is activated.
/// </summary>
public interface IFun
{
    FunDescriptor Descriptor { get; set; }

    Task SetUpAsync(FunExecutionContext ctx);

    Task<IFunResult> ExecuteAsync(FunExecutionContext ctx);

    Task<IFunResult> ResumeAsync(FunExecutionContext ctx);

    string GetIdentifier();
}

public abstract class FunBase : IFun
{
    public FunDescriptor Descriptor { get; set; } = null!;

    /// <summary>
    /// Descriptor starts as null, so calling this before the step is activated throws.
    /// </summary>
    public string GetIdentifier() => this.Descriptor.FunIdentifier;

    public virtual Task SetUpAsync(FunExecutionContext ctx) => Task.CompletedTask;

    public abstract Task<IFunResult> ExecuteAsync(FunExecutionContext ctx);

    public abstract Task<IFunResult> ResumeAsync(FunExecutionContext ctx);
}

/// <summary>
/// Marks a step property that a binding sets.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public class InputAttribute : Attribute
{
}

/// <summary>
/// SignalValue is null for a plain execute and set when a signal resumes the step.
/// </summary>
public record FunExecutionContext(FlowExecutionContext FlowExecutionContext, JToken? SignalValue)
{
    public FlowDefinition Definition => this.FlowExecutionContext.Definition;

    public FlowInstance Instance => this.FlowExecutionContext.Instance;
}

public enum FunResultKinds
{
    NextResult,
    GotoResult,
    RecurResult,
    SuspendResult
}

public interface IFunResult
{
    FunResultKinds ResultKind { get; }

    string Summary();
}

public record FunSetupRecord(FunExecutionContext FunExecutionContext, IFun Fun);

public interface IFunResolver
{
    IFun ResolveFun(FunExecutionContext ctx, FunDescriptor descriptor);
}

public interface IFunKindMapper
{
    /// <summary>
    /// Returns the mapper, so registrations can be chained as in the example.
    /// </summary>
    IFunKindMapper RegisterFunKind(string funKind, Type funType);

    Type MapFunKindToClrType(string funKind);
}

public interface IFunInvoker
{
    /// <summary>
    /// Gives back the resolved step object paired with the context built for it.
    /// </summary>
    Task<FunSetupRecord> InvokeSetupAsync(FlowExecutionContext wfCtx, FunDescriptor descriptor, JToken? signalValue = null);

    Task<IFunResult> InvokeExecuteAsync(FlowExecutionContext wfCtx, FunDescriptor descriptor);

    Task<IFunResult> InvokeResumeAsync(FlowExecutionContext wfCtx, FunDescriptor descriptor, JToken signalValue);
}
