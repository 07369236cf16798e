/*
 * Interfaces that a Configure callback uses to add steps and transitions to a definition. A step
 * builder gathers id, kind, name and input and output bindings and yields a FunDescriptor, and a
 * transition builder yields a Transition.
 */
using Brabevik.FunFlows.Definitions;
using Brabevik.FunFlows.Funs;

namespace Brabevik.FunFlows.Builders;

public interface IFlowDefinitionConfiguration
{
    IFunDescriptorBuilder AddFun(IFunDescriptorBuilder builder);

    IFunDescriptorBuilder AddFun(FunDescriptor descriptor);

    IFunDescriptorBuilder AddFun<TFun>(string id, string funKind) where TFun : IFun;

    IFlowDefinitionConfiguration AddTrans(ITransitionBuilder transitionBuilder);

    IFlowDefinitionConfiguration AddTrans(Transition transition);
}

public interface IFunDescriptorBuilder
{
    IFunDescriptorBuilder WithId(string id);

    IFunDescriptorBuilder WithKind(string funKind);

    IFunDescriptorBuilder WithName(string name);

    IFunDescriptorBuilder WithInput(ICmdBindFunInput cmd);

    IFunDescriptorBuilder WithOutput(ICmdBindOutput cmd);

    /// <summary>
    /// The tests show When on a step adding Transition(this step, condition, targetId) to the
    /// definition.
    /// </summary>
    IFunDescriptorBuilder When(string condition, string targetId);

    IFlowDefinitionConfiguration Origin();

    FunDescriptor Build();
}

public interface ITransitionBuilder
{
    ITransitionBuilder From(string sourceId);

    ITransitionBuilder To(string targetId);

    ITransitionBuilder When(string condition, string targetId);

    ITransitionBuilder AutoTo(string targetId);

    Transition Build();
}
