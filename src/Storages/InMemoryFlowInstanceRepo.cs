/*
 * Stores flow instances in a concurrent dictionary keyed by Id. Add and update both insert or
 * replace; update also stamps a fresh RowVersion on the passed object before storing it. Code
 * lookups return the newest match by CreatedAt, and root deletion removes every instance whose
 * RootId matches.
 */
using System.Collections.Concurrent;
using System.Linq.Expressions;
using Brabevik.FunFlows.Flows;

namespace Brabevik.FunFlows.Storages;

public class InMemoryFlowInstanceRepo : IFlowInstanceRepo
{
	private readonly ConcurrentDictionary<string, FlowInstance> _instances = new();
	
	public Task<IList<FlowInstance>> GetInstancesAsync(Expression<Func<FlowInstance, bool>> predicate, int skip, int count)
	{
		var checker = predicate.Compile();
		var result = this._instances.Values
			.Where(i => checker(i))
			.OrderByDescending(i => i.CreatedAt)
			.Skip(skip).Take(count)
			.ToList();
		return Task.FromResult((IList<FlowInstance>)result);
	}

	public Task<FlowInstance?> GetByIdAsync(string id)
	{
		if (!this._instances.TryGetValue(id, out var instance) || instance is null)
		{
			return Task.FromResult(instance);
		}

		return Task.FromResult(instance);
	}

	public Task<FlowInstance?> GetByCodeAsync(string code)
	{
		var instance = this._instances.Values.Where(i => i.Code == code).OrderByDescending(i=>i.CreatedAt).FirstOrDefault();
		return Task.FromResult(instance);
	}

	public Task AddInstanceAsync(FlowInstance instance)
	{
		this._instances.AddOrUpdate(instance.Id, instance, (k, v) => instance);
		return Task.CompletedTask;
	}

	public Task UpdateInstanceAsync(FlowInstance instance)
	{
		// The new Guid is set on the caller's own object, so the caller holds the same RowVersion
		// that is stored.
		instance.RowVersion = Guid.NewGuid();
		this._instances.AddOrUpdate(instance.Id, instance, (k, v) => instance);
		return Task.CompletedTask;
	}

	public Task<bool> DeleteByIdAsync(string id)
	{
		var result = this._instances.TryRemove(id, out _);
		return Task.FromResult(result);
	}

	public Task DeleteByRootIdAsync(string rootId)
	{
		// Matching instances are copied into a list first, so removals do not run while the values
		// are being enumerated.
		var instances = this._instances.Values.Where(i => i.RootId == rootId).ToList();
		var deleted = new List<FlowInstance>();
		foreach (var instance in instances)
		{
			// An instance already removed by another caller in between makes TryRemove fail and is
			// left out of the deleted list.
			this._instances.TryRemove(instance.Id, out var removedInstance);
			if (removedInstance is not null)
			{
				deleted.Add(removedInstance);
			}
		}

		return Task.FromResult(deleted);
	}
}
