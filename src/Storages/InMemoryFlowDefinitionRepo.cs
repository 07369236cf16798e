/*
 * Keeps flow definitions in a concurrent dictionary keyed by Id, so nothing outlives the process.
 * Adding with an existing Id replaces the stored definition. Lookups by code and filtered listings
 * scan all values and order them newest first by CreatedAt.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Linq.Expressions;
using Brabevik.FunFlows.Definitions;

namespace Brabevik.FunFlows.Storages;

public class InMemoryFlowDefinitionRepo : IFlowDefinitionRepo
{
	private readonly ConcurrentDictionary<string, FlowDefinition> _storages = new();
	
	public Task AddDefinitionAsync(FlowDefinition definition)
	{
		_storages.AddOrUpdate(definition.Id, definition, (k,v) => definition);
		return Task.CompletedTask;
	}

	public Task<FlowDefinition?> GetByIdAsync(string id)
	{
		if (string.IsNullOrEmpty(id) || !_storages.TryGetValue(id, out var def) || def is null)
		{
			return Task.FromResult<FlowDefinition?>(null);
		}

		return Task.FromResult<FlowDefinition?>(def);
	}

	public Task<FlowDefinition?> GetByCodeAsync(string code)
	{
		// Several definitions may share a code; the one with the latest CreatedAt is returned, and
		// no match gives null.
		var result = _storages.Values.Where(i=>i.Code == code).OrderByDescending(i=>i.CreatedAt).FirstOrDefault();
		return Task.FromResult<FlowDefinition?>(result);
	}

	public Task<IList<FlowDefinition>> GetDefinitionsAsync(Expression<Func<FlowDefinition, bool>> predicate, int skip, int take)
	{
		// The expression is compiled on each call and run over the values in memory. Skip and take
		// page the newest-first order, e.g. skip 10, take 5 returns the 11th to 15th newest.
		var check = predicate.Compile();
		var result = _storages.Values
			.Where(i => check(i))
			.OrderByDescending(i => i.CreatedAt)
			.Skip(skip)
			.Take(take)
			.ToList();
		return Task.FromResult((IList<FlowDefinition>)result);
	}

	public Task<bool> DeleteByIdAsync(string id)
	{
		var result = _storages.TryRemove(id, out _);
		return Task.FromResult(result);
	}
}
