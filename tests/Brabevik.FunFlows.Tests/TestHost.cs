/*
 * Provides the shared test host and fixtures. Build wires the container, DefineAsync stores a
 * configured definition, CreateAsync stores a root instance of it, RunAsync does both and begins
 * the run, and SignalAsync sends a signal to a stored instance. Step records each run in the
 * instance's shared "trace" results and picks its next move from its properties, while
 * NotificationCollector gathers the wait notifications into the singleton list that tests read.
 */
using Brabevik.FunFlows.Builders;
using Brabevik.FunFlows.Definitions;
using Brabevik.FunFlows.Flows;
using Brabevik.FunFlows.Funs;
using Brabevik.FunFlows.Storages;
using MediatR;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;

namespace Brabevik.FunFlows.Tests;

/// <summary>
/// Builds the container as a caller does and stores and starts flows through it.
/// </summary>
public static class TestHost
{
    public static IServiceProvider Build(bool memoryCached = false)
    {
        var services = new ServiceCollection();
        services.AddLogging();
        // MediatR scans the test assembly, which registers NotificationCollector as the handler
        // for WaitFunNotification.
        services.AddMediatR(cfg => cfg.RegisterServicesFromAssembly(typeof(TestHost).Assembly));
        // Registered as a singleton, so the collector and the tests share one list per container.
        services.AddSingleton<List<WaitFunNotification>>();
        (memoryCached ? services.AddFunFlowServicesWithMemoryCachedFunResolver() : services.AddFunFlowServices())
            .AddFunFlowInMemoryStorage();
        var sp = services.BuildServiceProvider();
        // Kinds are registered on the built container's mapper: the built-in funs plus every kind
        // in the test assembly, including Step.
        sp.GetRequiredService<IFunKindMapper>().ScanBuiltinFunKinds().ScanAssemblyFunKinds(typeof(TestHost).Assembly);
        return sp;
    }

    public static async Task<FlowDefinition> DefineAsync(IServiceProvider sp, string id, Action<IFlowDefinitionConfiguration> configure)
    {
        // The id serves as both id and name, with version "1" and kind "test". Configure applies
        // the caller's builder callback before the definition is stored.
        var definition = (await sp.GetRequiredService<IFlowFactory>().CreateNewDefinitionAsync(id, id, "1", "test")).Configure(configure);
        await sp.GetRequiredService<IFlowDefinitionRepo>().AddDefinitionAsync(definition);
        return definition;
    }

    public static async Task<FlowInstance> CreateAsync(IServiceProvider sp, FlowDefinition definition, string id)
    {
        var repo = sp.GetRequiredService<IFlowInstanceRepo>();
        // A null parent id makes the instance a root of its own tree.
        var instance = await sp.GetRequiredService<IFlowFactory>().CreateNewInstanceAsync(repo, definition, id, null);
        await repo.AddInstanceAsync(instance);
        return instance;
    }

    /// <summary>
    /// Defines, stores, creates and begins a flow; returns the instance and the call's result.
    /// </summary>
    public static async Task<(FlowInstance Instance, Microsoft.FSharp.Core.FSharpResult<IEnumerable<FlowInvocationRecord>, IFlowRunError> Result)> RunAsync(
        IServiceProvider sp, Action<IFlowDefinitionConfiguration> configure, string id = "flow")
    {
        // The instance id is the definition id plus "-1", so the default run is "flow-1".
        var instance = await CreateAsync(sp, await DefineAsync(sp, id, configure), id + "-1");
        return (instance, await sp.GetRequiredService<IFlowInvoker>().BeginAsync(sp, instance.Id));
    }

    public static Task<Microsoft.FSharp.Core.FSharpResult<IEnumerable<FlowInvocationRecord>, IFlowRunError>> SignalAsync(
        IServiceProvider sp, string instanceId, string signalName, string? value = null)
        => sp.GetRequiredService<IFlowInvoker>().SignalAsync(sp, instanceId, signalName, value == null ? JValue.CreateNull() : JToken.FromObject(value));
}

/// <summary>
/// A caller's step: logs its id in the instance's "trace" results, then recurs until it has run
/// Times times, goes to GotoId, or goes on under Condition; Fail makes it throw.
/// </summary>
public class Step : FunBase
{
    public string? Condition { get; set; }
    public string? GotoId { get; set; }
    public int Times { get; set; } = 1;
    public string? Fail { get; set; }
    public string? Text { get; set; }

    public override Task<IFunResult> ExecuteAsync(FunExecutionContext ctx)
    {
        // The failure is thrown before tracing, so a failing step leaves no entry in the trace.
        if (this.Fail != null)
        {
            throw new InvalidOperationException(this.Fail);
        }
        // Every Step in an instance reads and rewrites the same "trace"/"ids" list, so the trace
        // records run order across steps.
        var trace = Trace(ctx.Instance);
        trace.Add(this.GetIdentifier());
        ctx.Instance.SetStepResult("trace", "ids", JToken.FromObject(trace));
        // GotoId wins first. Otherwise the step recurs while its own id appears fewer than Times
        // times; with Times = 3 it recurs after its first and second runs and moves on after the
        // third. After that it follows Condition if set, or the default next.
        var result = this.GotoId != null ? this.Goto(ctx, this.GotoId)
            : trace.Count(t => t == this.GetIdentifier()) < this.Times ? this.Recur(ctx)
            : this.Condition != null ? this.Next(ctx, this.Condition)
            : this.Next(ctx);
        return Task.FromResult(result);
    }

    /// <summary>
    /// Resuming simply runs the step again, so a resumed step adds another trace entry.
    /// </summary>
    public override Task<IFunResult> ResumeAsync(FunExecutionContext ctx) => this.ExecuteAsync(ctx);

    public static List<string> Trace(FlowInstance instance)
    {
        var ids = instance.GetStepResultAsResult("trace", "ids");
        // An instance with no trace yet yields an empty list.
        return ids.IsError ? new List<string>() : ids.ResultValue.ToObject<List<string>>()!;
    }
}

public class NotificationCollector(List<WaitFunNotification> seen) : INotificationHandler<WaitFunNotification>
{
    public Task Handle(WaitFunNotification notification, CancellationToken cancellationToken)
    {
        // List<T> does not support concurrent writes, so adds from flows running in parallel are
        // serialized by locking the list itself.
        lock (seen)
        {
            seen.Add(notification);
        }
        return Task.CompletedTask;
    }
}
