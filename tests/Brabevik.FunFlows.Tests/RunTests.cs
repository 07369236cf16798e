using Brabevik.FunFlows.Builders;
using Brabevik.FunFlows.Flows;
using Brabevik.FunFlows.Storages;
using Microsoft.Extensions.DependencyInjection;

namespace Brabevik.FunFlows.Tests;

public class RunTests
{
    [Fact]
    public async Task BeginRunsEntryThenAutoNextStepsToSucceeded()
    {
        var sp = TestHost.Build();
        var (instance, result) = await TestHost.RunAsync(sp, cfg =>
        {
            cfg.AddFun<Step>("a").Then("b");
            cfg.AddFun<Step>("b").Then("c");
            cfg.AddFun<Step>("c");
        });

        Assert.True(result.IsOk);
        var record = Assert.Single(result.ResultValue);
        Assert.IsType<IFlowRunningStage.SucceededStage>(record.Stage);
        Assert.Equal(new[] { "a", "b", "c" }, Step.Trace(instance));
        var stored = await sp.GetRequiredService<IFlowInstanceRepo>().GetByIdAsync(instance.Id);
        Assert.Equal(FlowStatus.Succeeded, stored!.ExecutionStatus);
        Assert.NotNull(stored.SucceededAt);
    }

    [Fact]
    public async Task BeginWithoutEntryOrInstanceGivesErrors()
    {
        var sp = TestHost.Build();
        var (_, noEntry) = await TestHost.RunAsync(sp, cfg => { });
        Assert.IsType<FlowErr_NoEntry>(noEntry.ErrorValue);

        var unknown = await sp.GetRequiredService<IFlowInvoker>().BeginAsync(sp, "nope");
        Assert.IsType<FlowErr_RuntimeErr>(unknown.ErrorValue);
    }
}
