/*
 * Storage contracts for definitions and instances. Lookups by id or code give null when nothing
 * matches, and the list queries filter by an expression and page with skip and a count. Instances
 * can be removed one at a time or all together by shared root id.
 */
using System.Linq.Expressions;
using Brabevik.FunFlows.Definitions;
using Brabevik.FunFlows.Flows;

namespace Brabevik.FunFlows.Storages;

public interface IFlowDefinitionRepo
{
    Task AddDefinitionAsync(FlowDefinition definition);

    Task<FlowDefinition?> GetByIdAsync(string id);

    Task<FlowDefinition?> GetByCodeAsync(string code);

    Task<IList<FlowDefinition>> GetDefinitionsAsync(Expression<Func<FlowDefinition, bool>> predicate, int skip, int take);

    Task<bool> DeleteByIdAsync(string id);
}

public interface IFlowInstanceRepo
{
    Task<IList<FlowInstance>> GetInstancesAsync(Expression<Func<FlowInstance, bool>> predicate, int skip, int count);

    Task<FlowInstance?> GetByIdAsync(string id);

    Task<FlowInstance?> GetByCodeAsync(string code);

    Task AddInstanceAsync(FlowInstance instance);

    Task UpdateInstanceAsync(FlowInstance instance);

    Task<bool> DeleteByIdAsync(string id);

    Task DeleteByRootIdAsync(string rootId);
}
