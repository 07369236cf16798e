/*
 * Drives flows through the built-in wait funs and a sub-flow, and checks the stage each invoker
 * call reports, the instance status, the Step trace and the errors for calls made in the wrong
 * state. Wait funs publish WaitFunNotification, and NotificationCollector appends each one to the
 * singleton list, so tests count and inspect what was published.
 */
using Brabevik.FunFlows.Builders;
using Brabevik.FunFlows.Flows;
using Brabevik.FunFlows.Funs;
using Brabevik.FunFlows.Storages;
using Microsoft.Extensions.DependencyInjection;

namespace Brabevik.FunFlows.Tests;

public class SignalTests
{
    [Fact]
    public async Task SignalWaitsBlockUntilEachAwaitedSignal()
    {
        var sp = TestHost.Build();
        var (instance, begin) = await TestHost.RunAsync(sp, cfg =>
        {
            // Step s leads on to both w1 and w2, so two waits are pending together. w1 waits for
            // "go" and w2, which has no SignalName, waits for "AUTO_RESUME", as the
            // expected-signal error below shows.
            cfg.AddFun<Step>("s").Then("w1").Then("w2");
            cfg.AddFun<WaitSignalFun>("w1").WithInputFromValue("SignalName", "go").Then("b");
            cfg.AddFun<WaitSignalFun>("w2");
            cfg.AddFun<Step>("b");
        });
        // Begin returns a single record with the flow self-blocked at its waits.
        Assert.IsType<IFlowRunningStage.SelfBlockedRunningStage>(Assert.Single(begin.ResultValue).Stage);
        Assert.Equal(FlowStatus.Blocked, instance.ExecutionStatus);

        // Beginning an instance that is already blocked fails with AlreadyBlocked instead of
        // running again.
        var blocked = await sp.GetRequiredService<IFlowInvoker>().BeginAsync(sp, instance.Id);
        Assert.IsType<FlowErr_AlreadyBlocked>(blocked.ErrorValue);
        var wrong = await TestHost.SignalAsync(sp, instance.Id, "stop");
        // A signal no pending wait expects is rejected, and the error lists each expected signal.
        Assert.Equal(new[] { "go", "AUTO_RESUME" }, Assert.IsType<FlowErr_NotWaitForSignal>(wrong.ErrorValue).ExpectedSignals);

        var go = await TestHost.SignalAsync(sp, instance.Id, "go");
        // "go" releases w1 so b runs, but the flow stays blocked because w2 is still waiting.
        Assert.IsType<IFlowRunningStage.SelfBlockedRunningStage>(Assert.Single(go.ResultValue).Stage);
        Assert.Equal(new[] { "s", "b" }, Step.Trace(instance));
        var last = await TestHost.SignalAsync(sp, instance.Id, "AUTO_RESUME");
        Assert.IsType<IFlowRunningStage.SucceededStage>(Assert.Single(last.ResultValue).Stage);
        Assert.Equal(FlowStatus.Succeeded, instance.ExecutionStatus);

        var again = await TestHost.SignalAsync(sp, instance.Id, "go");
        // Once the flow has succeeded, any further signal gets AlreadyCompleted.
        Assert.IsType<FlowErr_AlreadyCompleted>(again.ErrorValue);
    }

    [Fact]
    public async Task WaitAnyGoesOnWithOneExpectedCondition()
    {
        var sp = TestHost.Build();
        // The same singleton list that NotificationCollector fills.
        var seen = sp.GetRequiredService<List<WaitFunNotification>>();
        var (instance, _) = await TestHost.RunAsync(sp, cfg =>
        {
            cfg.AddFun<WaitAnyFun>("w").WithInputFromValue("Expects", new List<string> { "x", "y" }).Then("b");
            cfg.AddFun<Step>("b");
        });
        // Beginning publishes one notification from w, carrying its signal name and expected
        // conditions and no current conditions yet.
        var entry = Assert.Single(seen);
        Assert.Equal(("w", WaitAnyFun.SIGNAL_NAME), (entry.FunId, entry.SignalName));
        Assert.Equal(new[] { "x", "y" }, entry.ExpectedConditions);
        Assert.Empty(entry.CurrentConditions);

        // Signal values "" and "z" are not among the expects, so the flow stays blocked and no new
        // notification is published, as the count check after the loop shows.
        foreach (var ignored in new[] { "", "z" })
        {
            var waiting = await TestHost.SignalAsync(sp, instance.Id, WaitAnyFun.SIGNAL_NAME, ignored);
            Assert.IsType<IFlowRunningStage.SelfBlockedRunningStage>(Assert.Single(waiting.ResultValue).Stage);
        }
        Assert.Single(seen);

        await TestHost.SignalAsync(sp, instance.Id, WaitAnyFun.SIGNAL_NAME, "y");
        Assert.Equal(FlowStatus.Succeeded, instance.ExecutionStatus);
        // The matching value is stored in w's step results under RecordKey_ReceivedCondition, and
        // the second notification reports it as the current condition.
        Assert.Equal(new[] { "y" }, instance.StepResults["w"][WaitAnyFun.RecordKey_ReceivedCondition].ToObject<string[]>());
        Assert.Equal(new[] { "y" }, seen[1].CurrentConditions);
        Assert.Equal(new[] { "b" }, Step.Trace(instance));
    }

    [Fact]
    public async Task WaitAllGoesOnOnlyWhenEveryExpectIsDone()
    {
        // The memory-cached resolver lets the test fetch the same WaitAllFun object the flow is
        // using and mark conditions on it.
        var sp = TestHost.Build(memoryCached: true);
        var seen = sp.GetRequiredService<List<WaitFunNotification>>();
        var (instance, _) = await TestHost.RunAsync(sp, cfg =>
        {
            cfg.AddFun<WaitAllFun>("w").WithInputFromValue("Expects", new List<string> { "x", "y" }).Then("b");
            cfg.AddFun<Step>("b");
        });
        var wait = (WaitAllFun)sp.GetRequiredService<IMemoryCachedFunResolver>().GetExistingFun("flow", instance.Id, "w")!;
        Assert.Empty(Assert.Single(seen).CurrentConditions);

        // Marking "x" and then signalling re-checks the wait. It stays blocked and publishes a
        // second notification with "x" as its current condition.
        wait.SetDone(instance, "x");
        var waiting = await TestHost.SignalAsync(sp, instance.Id, WaitAllFun.SIGNAL_NAME);
        Assert.IsType<IFlowRunningStage.SelfBlockedRunningStage>(Assert.Single(waiting.ResultValue).Stage);
        Assert.Equal(WaitAllFun.SIGNAL_NAME, seen[1].SignalName);
        Assert.Equal(new[] { "x" }, seen[1].CurrentConditions);

        wait.SetDone(instance, "y");
        // Marking "y" a second time does not repeat it: the returned done list stays x, y.
        Assert.Equal(new[] { "x", "y" }, wait.SetDone(instance, "y"));
        await TestHost.SignalAsync(sp, instance.Id, WaitAllFun.SIGNAL_NAME);
        Assert.Equal(FlowStatus.Succeeded, instance.ExecutionStatus);
        Assert.Equal(new[] { "b" }, Step.Trace(instance));
        // The completing signal publishes no notification, so only the two seen while blocked
        // remain.
        Assert.Equal(2, seen.Count);
    }

    [Fact]
    public async Task SubFlowRunsChildThenParentFinishes()
    {
        var sp = TestHost.Build();
        // The child definition is stored first, because the sub fun looks it up by the id "child".
        await TestHost.DefineAsync(sp, "child", cfg => cfg.AddFun<Step>("c"));
        var (parent, result) = await TestHost.RunAsync(sp, cfg =>
        {
            cfg.AddFun<SubFlowFun>("sub").WithInputFromValue("SubFlowDefinitionId", "child").Then("after");
            cfg.AddFun<Step>("after");
        }, "parent");

        var records = result.ResultValue.ToList();
        // Three records come back in order: the parent entering the sub-call, the child
        // succeeding, then the parent succeeding.
        Assert.Equal(3, records.Count);
        var calling = Assert.IsType<IFlowRunningStage.SubCallingStage>(records[0].Stage);
        Assert.Same(parent, records[0].Instance);
        var child = records[1].Instance;
        Assert.Equal(calling.SubInstanceId, child.Id);
        Assert.IsType<IFlowRunningStage.SucceededStage>(records[1].Stage);
        // The child records the parent as ParentId and inherits the parent's RootId.
        Assert.Equal((parent.Id, parent.RootId), (child.ParentId, child.RootId));
        Assert.Equal(new[] { "c" }, Step.Trace(child));
        Assert.Same(parent, records[2].Instance);
        Assert.IsType<IFlowRunningStage.SucceededStage>(records[2].Stage);
        Assert.Equal(FlowStatus.Succeeded, parent.ExecutionStatus);
        Assert.Equal(new[] { "after" }, Step.Trace(parent));
        // The child is stored in the instance repo, and the in-memory repo hands back the same
        // object.
        Assert.Same(child, await sp.GetRequiredService<IFlowInstanceRepo>().GetByIdAsync(child.Id));
    }
}
