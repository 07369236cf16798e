/*
 * Fills a fresh configuration through an optional callback and applies it to the definition, even
 * when the callback is null. Returns the same definition so calls can be chained.
 */
using Brabevik.FunFlows.Builders;

namespace Brabevik.FunFlows.Definitions;

public static class IFlowDefinitionExtensions{
    public static FlowDefinition Configure(this FlowDefinition definition, Action<IFlowDefinitionConfiguration>? action){
        var opt = new FlowDefinitionConfiguration();
        action?.Invoke(opt);
        opt.Apply(definition);

        return definition;
    }
}
