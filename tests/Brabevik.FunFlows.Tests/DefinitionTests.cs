/*
 * Checks how definitions are built, linked, serialized and read back, and checks the property
 * helpers. Builder calls turn into binding commands and transitions in call order, and a
 * sequential definition chains its steps with auto-next transitions. The definition serializer
 * round-trips every binding kind to an identical string, and the ref converter keeps id refs and
 * full descriptors apart.
 */
using Brabevik.FunFlows.Builders;
using Brabevik.FunFlows.Definitions;
using Brabevik.FunFlows.Flows;
using Brabevik.FunFlows.Funs;
using Brabevik.FunFlows.Utils;
using Brabevik.FunFlows.Utils.JsonConverters;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Brabevik.FunFlows.Tests;

public class DefinitionTests
{
    [Fact]
    public async Task ConfigureBuildsStepsTransitionsAndEntry()
    {
        var sp = TestHost.Build();
        var definition = await TestHost.DefineAsync(sp, "flow", cfg =>
        {
            // AddFun<Step> takes Step's full name as kind and its class name as display name; When
            // adds Transition(a, yes, b) before Then adds the auto-next transition to c.
            cfg.AddFun<Step>("a").WithInputFromValue("Text", "x").WithValueOutputToStepResults("k", "v").When("yes", "b").Then("c");
            cfg.AddFun(new FunDescriptor { FunIdentifier = "b", FunKind = "custom", DisplayName = "B", BindInputCmds = { new CmdBindInputCsScript("") } });
            cfg.AddFun<Step>("c");
            // An explicit transition is appended after those the step builders added.
            cfg.AddTrans(new Transition("b", "__AUTO_NEXT__", "c"));
        });
        // A second Configure appends and keeps the entry that was set first.
        definition.Configure(cfg => cfg.AddFun<Step>("d"));

        Assert.Equal("a", definition.EntryId);
        Assert.Equal(new[] { "a", "b", "c", "d" }, definition.Funs.Select(f => f.FunIdentifier));
        Assert.Equal(typeof(Step).FullName, definition.Funs[0].FunKind);
        Assert.Equal(nameof(Step), definition.Funs[0].DisplayName);
        Assert.IsType<CmdBindInputFromObject>(Assert.Single(definition.Funs[0].BindInputCmds));
        Assert.IsType<CmdBindValueToStepResults>(Assert.Single(definition.Funs[0].BindOutputCmds));
        // Only id, name and kind are copied from a descriptor.
        Assert.Equal(("custom", "B"), (definition.Funs[1].FunKind, definition.Funs[1].DisplayName));
        Assert.Empty(definition.Funs[1].BindInputCmds);
        Assert.Equal(new[] { new Transition("a", "yes", "b"), new Transition("a", "__AUTO_NEXT__", "c"), new Transition("b", "__AUTO_NEXT__", "c") }, definition.Trans);
    }

    [Fact]
    public async Task SequentialDefinitionLinksStepsInOrderAndRuns()
    {
        var sp = TestHost.Build();
        // Descriptors made by hand, with Step's full name as kind, just as AddFun<Step> would set
        // it.
        var steps = new[] { "a", "b", "c" }.Select(id => new FunDescriptor { FunIdentifier = id, FunKind = typeof(Step).FullName!, DisplayName = id }).ToList();
        // An empty id gets a generated Guid string; three steps give two auto-next transitions, a
        // to b and b to c, with a as the entry.
        var definition = await sp.GetRequiredService<IFlowFactory>().CreateNewSeqentialFlowDefinition("", "seq", "1", steps);
        Assert.True(Guid.TryParse(definition.Id, out _));
        Assert.Equal("a", definition.EntryId);
        Assert.Equal(new[] { new Transition("a", "__AUTO_NEXT__", "b"), new Transition("b", "__AUTO_NEXT__", "c") }, definition.Trans);

        await sp.GetRequiredService<Storages.IFlowDefinitionRepo>().AddDefinitionAsync(definition);
        var instance = await TestHost.CreateAsync(sp, definition, "seq-1");
        await sp.GetRequiredService<IFlowInvoker>().BeginAsync(sp, instance.Id);
        Assert.Equal(new[] { "a", "b", "c" }, Step.Trace(instance));
    }

    [Fact]
    public async Task SerializerRoundTripsEveryBindingAndFindsDefinitionInsideDocument()
    {
        var sp = TestHost.Build();
        var definition = await TestHost.DefineAsync(sp, "flow", cfg =>
        {
            // One of every binding kind on a, so the round trip must restore each concrete type
            // from its interface-typed list.
            cfg.AddFun<Step>("a")
                .WithInputFromValue("Text", "x")
                .WithInputFromStepResults("Text", "s", "k", "$.p")
                .WithInput(new CmdBindInputFromFun("Text", "s", "Descriptor.FunIdentifier"))
                .WithInput(new CmdBindInputCsScript("Fun.ToString();"))
                .WithPropOutputToStepResults("k", "Text")
                .WithValueOutputToStepResults("v", new JObject { ["n"] = 1 })
                .Then("b");
            cfg.AddFun<Step>("b");
        });
        definition.Funs[1].Extras = new Dictionary<string, JToken> { ["Times"] = 2 };
        var serde = sp.GetRequiredService<IFlowDefinitionSerde>();

        var json = serde.Serialize(definition);
        var back = serde.Deserialize(json)!;
        // Serializing the read-back definition must give the same string, so nothing is lost or
        // reordered.
        Assert.Equal(json, serde.Serialize(back));
        Assert.Equal(new[] { typeof(CmdBindInputFromObject), typeof(CmdBindInputFromStepResults), typeof(CmdBindInputFromFun), typeof(CmdBindInputCsScript) },
            back.Funs[0].BindInputCmds.Select(c => c.GetType()));
        Assert.Equal(new[] { typeof(CmdBindPropOutputToStepResults), typeof(CmdBindValueToStepResults) }, back.Funs[0].BindOutputCmds.Select(c => c.GetType()));
        // CmdBindInputFromFun is a record, so this compares all its values, not just its type.
        Assert.Equal(new CmdBindInputFromFun("Text", "s", "Descriptor.FunIdentifier"), back.Funs[0].BindInputCmds[2]);

        // The definition sits after an unrelated object property, which the reader must skip to
        // reach def.
        var reader = new JsonTextReader(new StringReader($"{{\"other\":{{\"x\":1}},\"def\":{json}}}"));
        Assert.Equal(json, serde.Serialize(((DefinitionSerializer)serde).Deserialize(reader, "def")!));
        Assert.Null(((DefinitionSerializer)serde).Deserialize(new JsonTextReader(new StringReader("{\"x\":1}")), "def"));
    }

    [Fact]
    public void DescriptorRefConverterRoundTripsIdRefsAndDescriptors()
    {
        // The lists hold interface types, so each needs its own converter: one for the refs, and
        // one each for the input and output commands inside a descriptor.
        var settings = new JsonSerializerSettings { Converters = { new FunDescriptorRefConverter(), new BindInputCmdsConverter(), new BindOutputCmdsConverter() } };
        // A mix like the one an instance's Pendings can hold: a bare id reference and a full
        // descriptor.
        var refs = new List<IFunDescriptorRef> { new FunIdRef("a"), new FunDescriptor { FunIdentifier = "b", FunKind = "k", DisplayName = "B", BindInputCmds = { new CmdBindInputCsScript("1") } } };

        var back = JsonConvert.DeserializeObject<List<IFunDescriptorRef>>(JsonConvert.SerializeObject(refs, settings), settings)!;

        Assert.Equal(new FunIdRef("a"), back[0]);
        var descriptor = Assert.IsType<FunDescriptor>(back[1]);
        Assert.Equal(("b", "k"), (descriptor.FunIdentifier, descriptor.FunKind));
        Assert.Equal(new CmdBindInputCsScript("1"), Assert.Single(descriptor.BindInputCmds));
    }

    /// <summary>
    /// One property and one field, so the helpers can be shown to reject fields.
    /// </summary>
    private class Holder
    {
        public string? Name { get; set; }
        public string? Field;
    }

    [Fact]
    public void PropHelpersGetAndSetPropertiesOnly()
    {
        var holder = new Holder();
        PropHelpers.SetProp(holder, h => h.Name, "x");
        Assert.Equal("x", PropHelpers.GetProp(holder, h => h.Name));
        System.Linq.Expressions.Expression<Func<Holder, string?>> name = h => h.Name;
        PropHelpers.SetProperty(holder, name, "y");
        Assert.Equal("y", holder.Name);

        // A field access and a method call are both refused with ArgumentException, and a null
        // target gives ArgumentNullException.
        Assert.Throws<ArgumentException>(() => PropHelpers.SetProp(holder, h => h.Field, "z"));
        Assert.Throws<ArgumentException>(() => PropHelpers.SetProp(holder, h => h.Name!.Trim(), "z"));
        Assert.Throws<ArgumentNullException>(() => PropHelpers.GetProp<Holder, string?>(null!, h => h.Name));
    }
}
