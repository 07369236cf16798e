/*
 * Runs small flows through the invoker and checks which steps ran, the final status in the
 * repository, and the error returned or recorded for each failure. Step's inputs Condition,
 * GotoId, Times and Fail make it choose a branch, jump, repeat or fail.
 */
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
        // A run that goes through to the end gives one record, with the succeeded stage.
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
        // With no steps there is no entry to begin from.
        var (_, noEntry) = await TestHost.RunAsync(sp, cfg => { });
        Assert.IsType<FlowErr_NoEntry>(noEntry.ErrorValue);

        // An id with no instance gives a runtime error result rather than an exception.
        var unknown = await sp.GetRequiredService<IFlowInvoker>().BeginAsync(sp, "nope");
        Assert.IsType<FlowErr_RuntimeErr>(unknown.ErrorValue);
    }

    [Fact]
    public async Task NextGotoAndRecurRunExactlyTheChosenSteps()
    {
        var sp = TestHost.Build();
        var (branch, _) = await TestHost.RunAsync(sp, cfg =>
        {
            // Condition a matches the first When, so y never runs.
            cfg.AddFun<Step>("s").WithInputFromValue("Condition", "a").When("a", "x").When("b", "y");
            cfg.AddFun<Step>("x");
            cfg.AddFun<Step>("y");
        }, "branch");
        var (jump, _) = await TestHost.RunAsync(sp, cfg =>
        {
            // GotoId z jumps past the Then to x.
            cfg.AddFun<Step>("s").WithInputFromValue("GotoId", "z").Then("x");
            cfg.AddFun<Step>("x");
            cfg.AddFun<Step>("z");
        }, "jump");
        var (recur, _) = await TestHost.RunAsync(sp, cfg =>
        {
            // Times 3 runs s three times before following Then, giving s, s, s, x.
            cfg.AddFun<Step>("s").WithInputFromValue("Times", 3).Then("x");
            cfg.AddFun<Step>("x");
        }, "recur");

        Assert.Equal(new[] { "s", "x" }, Step.Trace(branch));
        Assert.Equal(new[] { "s", "z" }, Step.Trace(jump));
        Assert.Equal(new[] { "s", "s", "s", "x" }, Step.Trace(recur));
        Assert.All(new[] { branch, jump, recur }, i => Assert.Equal(FlowStatus.Succeeded, i.ExecutionStatus));
    }

    [Fact]
    public async Task FailingStepLeavesInstanceFaultedInRepository()
    {
        var sp = TestHost.Build();
        var (instance, result) = await TestHost.RunAsync(sp, cfg =>
        {
            cfg.AddFun<Step>("a").Then("b");
            cfg.AddFun<Step>("b").WithInputFromValue("Fail", "boom").Then("c");
            cfg.AddFun<Step>("c");
        });

        // b's failure stops the run: the error message starts with boom, c never runs, and the
        // trace stored with the instance holds only a.
        Assert.StartsWith("boom", Assert.IsType<FlowErr_RuntimeErr>(result.ErrorValue).Msg);
        var stored = await sp.GetRequiredService<IFlowInstanceRepo>().GetByIdAsync(instance.Id);
        Assert.Equal((FlowStatus.Faulted, "boom"), (stored!.ExecutionStatus, stored.ExceptionMsg));
        Assert.NotNull(stored.FailedAt);
        Assert.Equal(new[] { "a" }, Step.Trace(stored));
        // Beginning a faulted instance again is refused, and the error reports its current status.
        var again = await sp.GetRequiredService<IFlowInvoker>().BeginAsync(sp, instance.Id);
        Assert.Equal(FlowStatus.Faulted, Assert.IsType<FlowErr_AlreadyCompleted>(again.ErrorValue).CurrentStatus);
    }

    [Fact]
    public async Task StepErrorsFaultTheFlowWithTheirMessage()
    {
        var sp = TestHost.Build();
        // Builds step p, which records {x:1} under obj, then step a with the given binding, runs
        // them under their own id and returns the fault message.
        async Task<string?> FaultOf(string id, Action<IFunDescriptorBuilder> bind)
        {
            var (instance, _) = await TestHost.RunAsync(sp, cfg =>
            {
                cfg.AddFun<Step>("p").WithValueOutputToStepResults("obj", new Newtonsoft.Json.Linq.JObject { ["x"] = 1 }).Then("a");
                bind(cfg.AddFun<Step>("a"));
            }, id);
            Assert.Equal(FlowStatus.Faulted, instance.ExecutionStatus);
            return instance.ExceptionMsg;
        }

        // Step nope has no results, so the message is the one GetStepResultAsResult forms for the
        // missing step and key.
        Assert.Equal("Step(nope)中没有Key=k的结果", await FaultOf("missing", b => b.WithInputFromStepResults("Text", "nope", "k")));
        Assert.Equal("Step(p)结果中尚无相关结果", await FaultOf("path", b => b.WithInputFromStepResults("Text", "p", "obj", "$.y")));
        // This host is built without the memory-cached option, and the source step lookup fails
        // with the binding's own message.
        Assert.StartsWith("BindInputFromFun", await FaultOf("fromfun", b => b.WithInput(new Definitions.CmdBindInputFromFun("Text", "p"))));
        // A goto to a step that does not exist faults with a message naming the current step.
        Assert.StartsWith("当前FunId=none", await FaultOf("goto", b => b.WithInputFromValue("GotoId", "none")));
        // Then to a step that is not defined faults with a message naming source a and target
        // gone.
        Assert.StartsWith("没有source=a且target=gone", await FaultOf("trans", b => b.Then("gone")));
    }
}
