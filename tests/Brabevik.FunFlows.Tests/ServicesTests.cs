/*
 * Tests the container setup for flow services and in-memory storage, how fun kinds are registered
 * and scanned, and when the two fun resolvers reuse a step object or create a new one. The first
 * test builds its own container, and the other two use TestHost.Build. The resolver tests compare
 * object identity for the same instance, for different instances, across parallel threads and
 * after the cache is cleared.
 */
using Brabevik.FunFlows.Builders;
using Brabevik.FunFlows.Flows;
using Brabevik.FunFlows.Funs;
using Brabevik.FunFlows.Storages;
using Microsoft.Extensions.DependencyInjection;

namespace Brabevik.FunFlows.Tests;

public class ServicesTests
{
    [Fact]
    public void ContainerGivesServicesAndMapsRegisteredKinds()
    {
        var services = new ServiceCollection();
        services.AddLogging();
        // The generic argument chooses the resolver class that IFunResolver resolves to, and the
        // in-memory storage is chained onto the returned collection.
        services.AddFunFlowServices<MemoryCachedFunResolver>().AddFunFlowInMemoryStorage();
        var sp = services.BuildServiceProvider();
        Assert.IsType<MemoryCachedFunResolver>(sp.GetRequiredService<IFunResolver>());
        Assert.IsType<InMemoryFlowInstanceRepo>(sp.GetRequiredService<IFlowInstanceRepo>());
        Assert.IsType<InMemoryFlowDefinitionRepo>(sp.GetRequiredService<IFlowDefinitionRepo>());
        Assert.NotNull(sp.GetRequiredService<IFlowInvoker>());

        var mapper = sp.GetRequiredService<IFunKindMapper>();
        // Each call returns the mapper, so the three registration styles chain. An explicit name
        // maps Step to "custom", and the naming function maps it again as "test:Step".
        mapper.RegisterFunKind<Step>("custom").ScanBuiltinFunKinds().ScanAssemblyFunKinds(typeof(Step).Assembly, t => "test:" + t.Name);
        Assert.Equal(typeof(Step), mapper.MapFunKindToClrType("custom"));
        Assert.Equal(typeof(Step), mapper.MapFunKindToClrType("test:Step"));
        // Built-in kinds scanned this way are looked up by their full CLR type name.
        Assert.Equal(typeof(WaitSignalFun), mapper.MapFunKindToClrType(typeof(WaitSignalFun).FullName!));
        // Abstract types are not scanned, so FunBase stays an unregistered kind.
        Assert.Throws<Exception>(() => mapper.MapFunKindToClrType(typeof(FunBase).FullName!));
    }

    [Fact]
    public async Task CachedResolverKeepsOneObjectPerInstanceTransientResolverNone()
    {
        var sp = TestHost.Build();
        var definition = await TestHost.DefineAsync(sp, "flow", cfg => cfg.AddFun<Step>("a"));
        var one = await TestHost.CreateAsync(sp, definition, "one");
        var two = await TestHost.CreateAsync(sp, definition, "two");
        var mapper = sp.GetRequiredService<IFunKindMapper>();
        // These resolvers are built directly over the container's mapper, so their caches start
        // empty and are separate from the container's resolver.
        var cached = new MemoryCachedFunResolver(mapper);
        var transient = new TransientFunResolver(mapper);
        // Wraps a resolver and an instance into the execution context that ResolveFun takes; each
        // call builds a fresh context, so any reuse must come from the resolver itself.
        FunExecutionContext Ctx(IFunResolver resolver, FlowInstance instance) => new(new FlowExecutionContext(sp, resolver, definition, instance), null);
        var step = definition.Funs[0];

        // The cached resolver keys objects by instance: the same instance gets the same object,
        // another instance gets a new one, and the transient resolver builds a new one every call.
        Assert.Same(cached.ResolveFun(Ctx(cached, one), step), cached.ResolveFun(Ctx(cached, one), step));
        Assert.NotSame(cached.ResolveFun(Ctx(cached, one), step), cached.ResolveFun(Ctx(cached, two), step));
        Assert.NotSame(transient.ResolveFun(Ctx(transient, one), step), transient.ResolveFun(Ctx(transient, one), step));
        cached.Clear();
        // GetExistingFun takes a definition id, an instance id and a fun id, and returns null once
        // Clear has emptied the cache.
        Assert.Null(cached.GetExistingFun("flow", one.Id, "a"));

        // Runs resolving at the same time share the resolver: each instance still gets one object.
        var runs = Enumerable.Range(0, 20000).Select(i => new FlowInstance { Id = "run" + i, DefinitionId = "flow" }).ToList();
        // All four tasks call SignalAndWait before resolving run i, so every run is first resolved
        // by four threads at nearly the same moment, 20000 times over.
        var together = new Barrier(4);
        // LongRunning gives each task its own thread, so the four blocking barrier participants do
        // not have to wait for free thread-pool workers.
        var resolved = await Task.WhenAll(Enumerable.Range(0, together.ParticipantCount).Select(_ => Task.Factory.StartNew(
            () => runs.Select(run => { together.SignalAndWait(); return cached.ResolveFun(Ctx(cached, run), step); }).ToList(), TaskCreationOptions.LongRunning)));
        // For each run index i, the four tasks' results for run i must contain one distinct
        // object.
        Assert.All(runs.Select((_, i) => resolved.Select(r => r[i]).Distinct()), funs => Assert.Single(funs));
        Assert.All(runs, run => Assert.NotNull(cached.GetExistingFun("flow", run.Id, "a")));
    }

    [Fact]
    public async Task InjectedMemoryCacheHoldsTheStepObjectsFlowsUsed()
    {
        // With memoryCached set, the registered resolver is the memory-cached one, so the flows'
        // step objects can be read back from it.
        var sp = TestHost.Build(memoryCached: true);
        var cache = sp.GetRequiredService<IMemoryCachedFunResolver>();
        Assert.Same(sp.GetRequiredService<IFunResolver>(), cache);
        var (first, _) = await TestHost.RunAsync(sp, cfg => cfg.AddFun<Step>("a"));
        // The second instance, "flow-2", is created from the stored "flow" definition and begun
        // directly, so both instances share one definition.
        var second = await TestHost.CreateAsync(sp, (await sp.GetRequiredService<IFlowDefinitionRepo>().GetByIdAsync("flow"))!, "flow-2");
        await sp.GetRequiredService<IFlowInvoker>().BeginAsync(sp, second.Id);

        var a1 = cache.GetExistingFun("flow", first.Id, "a");
        var a2 = cache.GetExistingFun("flow", second.Id, "a");
        Assert.IsType<Step>(a1);
        Assert.NotSame(a1, a2);

        // ClearByInstance returns true when it removed entries. After ClearByDefinition drops the
        // second instance's entries too, the same call returns false.
        Assert.True(cache.ClearByInstance("flow", first.Id));
        Assert.Null(cache.GetExistingFun("flow", first.Id, "a"));
        Assert.NotNull(cache.GetExistingFun("flow", second.Id, "a"));
        Assert.True(cache.ClearByDefinition("flow"));
        Assert.False(cache.ClearByInstance("flow", second.Id));
    }
}
