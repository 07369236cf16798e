/*
 * Checks that each input binding kind sets its step property, and that output bindings record step
 * results that later steps read. Both tests build the host with the memory-cached resolver, since
 * the from-step binding and the assertions read step objects back from it.
 */
using Brabevik.FunFlows.Builders;
using Brabevik.FunFlows.Definitions;
using Brabevik.FunFlows.Flows;
using Brabevik.FunFlows.Funs;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;

namespace Brabevik.FunFlows.Tests;

public class BindingTests
{
    [Fact]
    public async Task EveryInputBindingSetsItsProperty()
    {
        var sp = TestHost.Build(memoryCached: true);
        var definition = await TestHost.DefineAsync(sp, "flow", cfg =>
        {
            cfg.AddFun<Step>("a").WithInputFromValue("Text", "value").WithValueOutputToStepResults("obj", new JObject { ["p"] = "deep" }).Then("b");
            // Reads $.p of the object that step a recorded under obj, giving "deep".
            cfg.AddFun<Step>("b").WithInputFromStepResults("Text", "a", "obj", "$.p").Then("c");
            // Copies a's Descriptor.FunIdentifier, so c's Text becomes "a".
            cfg.AddFun<Step>("c").WithInput(new CmdBindInputFromFun("Text", "a", "Descriptor.FunIdentifier")).Then("d");
            cfg.AddFun<Step>("d").WithInput(new CmdBindInputCsScript("((Brabevik.FunFlows.Tests.Step)Fun).Text = Ctx.Instance.Id;")).Then("e");
            cfg.AddFun<Step>("e");
        });
        // Funs follow AddFun order, so index 4 is e. Its Text takes "extra", and the Unknown key,
        // which matches no property, does not stop the run from succeeding.
        definition.Funs[4].Extras = new Dictionary<string, JToken> { ["Text"] = "extra", ["Unknown"] = 1 };
        var instance = await TestHost.CreateAsync(sp, definition, "flow-1");
        await sp.GetRequiredService<IFlowInvoker>().BeginAsync(sp, instance.Id);

        var cache = sp.GetRequiredService<IMemoryCachedFunResolver>();
        var texts = new[] { "a", "b", "c", "d", "e" }.Select(id => ((Step)cache.GetExistingFun("flow", instance.Id, id)!).Text);
        Assert.Equal(new[] { "value", "deep", "a", "flow-1", "extra" }, texts);
        Assert.Equal(FlowStatus.Succeeded, instance.ExecutionStatus);
    }

    [Fact]
    public async Task OutputBindingsRecordStepResultsThatLaterStepsRead()
    {
        var sp = TestHost.Build(memoryCached: true);
        var (instance, _) = await TestHost.RunAsync(sp, cfg =>
        {
            // Fail is never set on a, so its record under none holds a JSON null; the fixed value
            // 7 is recorded as given.
            cfg.AddFun<Step>("a").WithInputFromValue("Text", "hello")
                .WithPropOutputToStepResults("text", "Text").WithPropOutputToStepResults("none", "Fail")
                .WithValueOutputToStepResults("fixed", 7).Then("b");
            cfg.AddFun<Step>("b").WithInputFromStepResults("Text", "a", "text");
        });

        var records = instance.StepResults["a"];
        Assert.Equal(("hello", JTokenType.Null, 7), (records["text"].ToString(), records["none"].Type, records["fixed"].ToObject<int>()));
        Assert.Equal("hello", ((Step)sp.GetRequiredService<IMemoryCachedFunResolver>().GetExistingFun("flow", instance.Id, "b")!).Text);
    }
}
