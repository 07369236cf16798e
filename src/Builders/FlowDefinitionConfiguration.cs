/*
 * Collects fun descriptor builders and transition builders in insertion order, then Apply builds
 * each one and appends the results to a FlowDefinition. Every AddFun overload ends in the
 * builder-taking overload and returns the fun builder, so callers keep configuring that fun.
 * AddTrans instead returns this configuration for chaining. Nothing is built until Apply runs, so
 * a builder can still be changed after it is added.
 */
using Brabevik.FunFlows.Definitions;
using System.Collections.Generic;
using Brabevik.FunFlows.Funs;
using Brabevik.FunFlows.Flows;

namespace Brabevik.FunFlows.Builders
{
    public class FlowDefinitionConfiguration : IFlowDefinitionConfiguration
    {
        /// <summary>
        /// Kept in insertion order; in Apply the first entry becomes the entry fun when the
        /// definition has none.
        /// </summary>
        private readonly IList<IFunDescriptorBuilder> _funList = new List<IFunDescriptorBuilder>();

        private readonly IList<ITransitionBuilder> _transBuilders = new List<ITransitionBuilder>();

        public FlowDefinitionConfiguration()
        {

        }

        public IFunDescriptorBuilder AddFun(IFunDescriptorBuilder builder)
        {
            _funList.Add(builder);
            return builder;
        }



        public IFunDescriptorBuilder AddFun(FunDescriptor descriptor)
        {
            // The new builder receives the descriptor's id, display name and kind.
            var builder = (new FunDescriptorBuilder(this))
                .WithId(descriptor.FunIdentifier)
                .WithName(descriptor.DisplayName)
                .WithKind(descriptor.FunKind);

            return this.AddFun(builder);
        }

        public IFunDescriptorBuilder AddFun<TFun>(string id, string funKind) where TFun : IFun
        {
            var builder = (new FunDescriptorBuilder(this))
                    .WithId(id)
                    .WithName(typeof(TFun).Name)
                    .WithKind(funKind);

            return this.AddFun(builder);
        }



        public IFlowDefinitionConfiguration AddTrans(ITransitionBuilder transitionBuilder)
        {
            _transBuilders.Add(transitionBuilder);
            return this;
        }

        public IFlowDefinitionConfiguration AddTrans(Transition transition)
        {
            var builder = (new TransitionBuilder(this))
                .From(transition.SourceId)
                .When(transition.Condition, transition.TargetId);

            return this.AddTrans(builder);
        }

        public void Apply(FlowDefinition definition)
        {

            // Existing lists are kept and appended to, so calling Apply twice adds every fun and
            // transition again.
            definition.Funs ??= new List<FunDescriptor>();
            definition.Trans ??= new List<Transition>();

            foreach (var funBuilder in _funList)
            {
                var fun = funBuilder.Build();
                // EntryId is set only from the first built fun, and only when the definition had
                // no entry yet.
                definition.EntryId ??= fun.FunIdentifier;
                definition.Funs.Add(fun);
            }

            foreach (var transBuilder in _transBuilders)
            {
                var trans = transBuilder.Build();
                definition.Trans!.Add(trans);
            }

        }
    }
}
