/*
 * Builds a linear flow definition from an ordered list of steps through any IFlowFactory. The
 * first step becomes the entry, and each step is linked to the one after it by an automatic
 * transition.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Brabevik.FunFlows.Definitions;
using Brabevik.FunFlows.Utils;

namespace Brabevik.FunFlows.Flows
{
    public static class IFlowFactoryExtensions
    {
        public static async Task<FlowDefinition> CreateNewSeqentialFlowDefinition(this IFlowFactory factory, string id, string name, string version, IList<FunDescriptor> steps)
        {
            // An empty id is replaced with a new GUID string.
            id = string.IsNullOrEmpty(id) ? Guid.NewGuid().ToString() : id;
            var definition = await factory.CreateNewDefinitionAsync(id, name, version, "dummy");
            // Throws ArgumentOutOfRangeException when steps is empty, because there is no entry
            // step.
            definition.EntryId = steps[0].FunIdentifier;
            definition.Funs = new ListedStack<FunDescriptor>(steps);
            var transitions = new List<Transition>();
            // For steps a, b, c this yields a→b and b→c; a single step yields no transitions, and
            // the last step has no outgoing one.
            for(var i = 0; i < steps.Count - 1; i++)
            {
                var trans = new Transition(steps[i].FunIdentifier, "__AUTO_NEXT__", steps[i+1].FunIdentifier);
                transitions.Add(trans);
            }
            definition.Trans = transitions;
            return definition;
        }
    }
}
