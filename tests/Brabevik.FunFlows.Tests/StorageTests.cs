/*
 * Tests the in-memory definition and instance repositories: lookup by id and by code, predicate
 * queries with skip and take, ordering by CreatedAt, update and deletion, including deleting a
 * whole tree by root id. It also checks that the flow factory rejects a parent id that equals the
 * instance's own id or is not stored.
 */
using Brabevik.FunFlows.Builders;
using Brabevik.FunFlows.Flows;
using Brabevik.FunFlows.Storages;
using Microsoft.Extensions.DependencyInjection;

namespace Brabevik.FunFlows.Tests;

public class StorageTests
{
    [Fact]
    public async Task DefinitionRepoFindsByIdCodePredicateAndDeletes()
    {
        var sp = TestHost.Build();
        var repo = sp.GetRequiredService<IFlowDefinitionRepo>();
        var factory = sp.GetRequiredService<IFlowFactory>();
        // Both definitions share code "c". The older one's CreatedAt is moved a minute earlier, so
        // which one a code lookup picks is fixed.
        var newer = await factory.CreateNewDefinitionAsync("d1", "one", "2", "k", code: "c");
        var older = await factory.CreateNewDefinitionAsync("d2", "two", "1", "k", code: "c");
        older.CreatedAt = newer.CreatedAt.AddMinutes(-1);
        await repo.AddDefinitionAsync(newer);
        await repo.AddDefinitionAsync(older);

        Assert.Same(older, await repo.GetByIdAsync("d2"));
        // An empty id finds nothing.
        Assert.Null(await repo.GetByIdAsync(""));
        // With several definitions sharing a code, the lookup returns the newer one.
        Assert.Same(newer, await repo.GetByCodeAsync("c"));
        Assert.Equal(new[] { "d1", "d2" }, (await repo.GetDefinitionsAsync(d => d.Kind == "k", 0, 10)).Select(d => d.Id));
        // The second argument is a skip count and the third a take count: skipping 1 leaves only
        // d2.
        Assert.Equal(new[] { "d2" }, (await repo.GetDefinitionsAsync(d => d.Kind == "k", 1, 10)).Select(d => d.Id));
        Assert.True(await repo.DeleteByIdAsync("d1"));
        Assert.False(await repo.DeleteByIdAsync("d1"));
        // After d1 is deleted, the code lookup falls back to the remaining older definition.
        Assert.Same(older, await repo.GetByCodeAsync("c"));
    }

    [Fact]
    public async Task InstanceRepoFindsUpdatesAndDeletesByRoot()
    {
        var sp = TestHost.Build();
        var repo = sp.GetRequiredService<IFlowInstanceRepo>();
        var factory = sp.GetRequiredService<IFlowFactory>();
        var definition = await TestHost.DefineAsync(sp, "flow", cfg => cfg.AddFun<Step>("a"));
        var root = await TestHost.CreateAsync(sp, definition, "root");
        // Instances are built with the repo and a parent id. "root" is already stored, and the
        // child takes "root" as both ParentId and RootId.
        var child = await factory.CreateNewInstanceAsync(repo, definition, "child", "root", code: "c");
        var other = await factory.CreateNewInstanceAsync(repo, definition, "other", null, code: "c");
        // other gets the later CreatedAt, so it sorts first even though it is added after child.
        other.CreatedAt = child.CreatedAt.AddMinutes(1);
        await repo.AddInstanceAsync(child);
        await repo.AddInstanceAsync(other);

        Assert.Equal(("root", "root"), (child.ParentId, child.RootId));
        Assert.Same(other, await repo.GetByCodeAsync("c"));
        // Query results come newest first, other before child, so skipping 1 leaves child.
        Assert.Equal(new[] { "other", "child" }, (await repo.GetInstancesAsync(i => i.Code == "c", 0, 5)).Select(i => i.Id));
        Assert.Equal(new[] { "child" }, (await repo.GetInstancesAsync(i => i.Code == "c", 1, 5)).Select(i => i.Id));

        var version = root.RowVersion;
        await repo.UpdateInstanceAsync(root);
        // UpdateInstanceAsync gives the instance a new RowVersion.
        Assert.NotEqual(version, root.RowVersion);
        Assert.Same(root, await repo.GetByIdAsync("root"));

        // Deleting by root id removes the root and the child whose RootId is "root"; other has no
        // parent, so it survives until it is deleted by id.
        await repo.DeleteByRootIdAsync("root");
        Assert.Null(await repo.GetByIdAsync("root"));
        Assert.Null(await repo.GetByIdAsync("child"));
        Assert.True(await repo.DeleteByIdAsync("other"));
        Assert.Null(await repo.GetByIdAsync("other"));
    }

    [Fact]
    public async Task FactoryRejectsMissingOrSameParent()
    {
        var sp = TestHost.Build();
        var repo = sp.GetRequiredService<IFlowInstanceRepo>();
        var factory = sp.GetRequiredService<IFlowFactory>();
        var definition = await TestHost.DefineAsync(sp, "flow", cfg => cfg.AddFun<Step>("a"));
        // The factory throws when the parent id equals the new id, and when no stored instance has
        // that parent id.
        await Assert.ThrowsAsync<Exception>(() => factory.CreateNewInstanceAsync(repo, definition, "x", "x"));
        await Assert.ThrowsAsync<Exception>(() => factory.CreateNewInstanceAsync(repo, definition, "x", "missing"));
    }
}
