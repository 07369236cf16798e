/*
 * Adds a shorthand AddFun that takes only an id and derives the fun kind from the fun type through
 * GetDefaultFunTypeName, then defers to the two-argument AddFun<TFun> on the configuration.
 */
using Brabevik.FunFlows.Definitions;
using Brabevik.FunFlows.Funs;

namespace Brabevik.FunFlows.Builders
{

    public static class FlowDefinitionConfigurationExtensions{

        /// <param name="config">IFlowDefinitionConfiguration</param>
        /// <param name="funId">Fun唯一标识</param>
        /// <typeparam name="TFun">Fun</typeparam>
        public static IFunDescriptorBuilder AddFun<TFun>(
            this IFlowDefinitionConfiguration config,
            string funId
        ) where TFun : IFun{
            var defaultKind = typeof(TFun).GetDefaultFunTypeName();
            return config.AddFun<TFun>(funId, defaultKind);
        }
    }
}
