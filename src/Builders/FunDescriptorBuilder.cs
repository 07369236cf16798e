/*
 * Assembles a FunDescriptor through chained calls. It also registers outgoing transitions on the
 * shared flow configuration as soon as When is called, not at Build time. Id, kind and name start
 * empty, and each With call overwrites them. Inputs and outputs accumulate in call order.
 */
namespace Brabevik.FunFlows.Builders;

using Brabevik.FunFlows.Definitions;

public class FunDescriptorBuilder(
    FlowDefinitionConfiguration flowConfiguration) : IFunDescriptorBuilder
{
    private string _funId = "";
    private string _funKind = "";
    private string _name = "";
    private readonly List<ICmdBindFunInput> _bindInputCmds = [];
    private readonly List<ICmdBindOutput> _bindOutputCmds = [];

    public IFunDescriptorBuilder WithId(string id)
    {
        this._funId = id;
        return this;
    }

    public IFunDescriptorBuilder WithKind(string funKind)
    {
        this._funKind = funKind;
        return this;
    }

    public IFunDescriptorBuilder WithName(string name)
    {
        this._name = name;
        return this;
    }
    public IFunDescriptorBuilder WithInput(ICmdBindFunInput cmd)
    {
        this._bindInputCmds.Add(cmd);
        return this;
    }
    public IFunDescriptorBuilder WithOutput(ICmdBindOutput cmd)
    {
        this._bindOutputCmds.Add(cmd);
        return this;
    }

    /// <summary>
    /// The source id is read at this moment, so WithId must come first. A When call before it
    /// registers a transition from an empty source.
    /// </summary>
    public IFunDescriptorBuilder When(string condition, string targetId)
    {
        var transition = new TransitionBuilder(flowConfiguration)
            .From(this._funId)
            .When(condition, targetId);
        flowConfiguration.AddTrans(transition);
        return this;
    }

    /// <summary>
    /// Hands back the configuration so the fluent chain can continue at the flow level.
    /// </summary>
    public IFlowDefinitionConfiguration Origin()
    => flowConfiguration;

    public FunDescriptor Build()
    => new()
    {
        FunIdentifier = this._funId,
        FunKind = this._funKind,
        DisplayName = this._name,
        BindInputCmds = this._bindInputCmds,
        BindOutputCmds = this._bindOutputCmds
    };
}
