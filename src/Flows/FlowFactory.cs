/*
 * Creates the two starting objects of the flow engine: an empty flow definition, and a new
 * instance bound to a definition. The instance starts as Pending with empty pending and blocking
 * collections. It copies the definition's identity fields, so later code can describe the instance
 * without reloading the definition. When a parent flow is named, the repo is queried so the child
 * can inherit the root of the parent's tree.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Brabevik.FunFlows.Definitions;
using Brabevik.FunFlows.Storages;
using Brabevik.FunFlows.Utils;

namespace Brabevik.FunFlows.Flows
{
    public class FlowFactory: IFlowFactory
    {
        /// <summary>
        /// Completes synchronously; the Task wrapper only satisfies the async interface.
        /// </summary>
        public Task<FlowDefinition> CreateNewDefinitionAsync(string definitionId, string name, string version, string kind, string? code = null, string? area = null)
        {
            var definition = new FlowDefinition{
                Id = definitionId,
                DisplayName = name,
                Version = version,
                Area = area,
                Kind = kind,
                Funs = new ListedStack<FunDescriptor>(),
                Trans = new List<Transition>(),
                Code = code
            };

            return Task.FromResult(definition);
        }
        public async Task<FlowInstance> CreateNewInstanceAsync(IFlowInstanceRepo repo, FlowDefinition definition, string id, string? parentId, string? code = null)
        {
            if(definition == null)
            {
                throw new ArgumentNullException(nameof(definition));
            }

            // The instance is built before the parent checks below, so a definition with a null Id
            // fails with ArgumentException before the parent id is compared.
            var instance = new FlowInstance{
                Id = id,
                DefinitionId = definition.Id ?? throw new ArgumentException("definition的Id不可为空！"),
                DefinitionName = definition.DisplayName,
                DefinitionVersion = definition.Version,
                DefinitionArea = definition.Area,
                DefinitionKind = definition.Kind,
                ExecutionStatus = FlowStatus.Pending,
                CreatedAt = DateTimeOffset.Now,
                Pendings = new ListedStack<IFunDescriptorRef>(),
                Blockings = new Dictionary<string, BlockedItem>(),
                ParentId = parentId,
                Code = code
            };

            // The message asks callers to pass a null parent id rather than the instance's own id
            // for a top-level flow.
            if(parentId==id){
                throw new Exception("父流程id不可以和子流程相同，请指定父流程id=null");
            }

            if(!string.IsNullOrEmpty(parentId))
            {
                // RootId is copied from the parent rather than set to the parent's id, so every
                // descendant shares the top ancestor's id: root A has RootId A, its child B gets
                // A, and B's child C also gets A.
                var parentFlow = await repo.GetByIdAsync(parentId) ?? throw new Exception("所指定的父流程不存在（父流程Id="+ parentId+ "）");
                instance.RootId = parentFlow.RootId;
            }else{
                // A flow with no parent, or with an empty parent id, is its own root.
                instance.RootId = id;
            }

            return instance;
        }
    }
}
