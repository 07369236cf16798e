/*
 * Collects a source id, an optional condition and a target id, then turns them into a Transition
 * on Build. Any part left unset stays an empty string.
 */
namespace Brabevik.FunFlows.Builders;

using Brabevik.FunFlows.Definitions;

internal class TransitionBuilder(
    IFlowDefinitionConfiguration flowConfig) : ITransitionBuilder
{
    private readonly IFlowDefinitionConfiguration _flowConfig = flowConfig;
    private string _sourceId = "";
    private string _condition = "";
    private string _targetId = "";

    public ITransitionBuilder From(string sourceId)
    {
        this._sourceId = sourceId;
        return this;
    }

    /// <summary>
    /// Sets only the target, so the condition keeps whatever an earlier When or AutoTo left, which
    /// is empty by default.
    /// </summary>
    public ITransitionBuilder To(string targetId)// This transition goes without any condition
    {
        this._targetId = targetId;
        return this;
    }

    public ITransitionBuilder When(string condition, string targetId)// This transition goes with condition
    {
        this._condition = condition;
        this._targetId = targetId;
        return this;
    }

    /// <summary>
    /// A When call with a fixed marker condition instead of a caller-supplied one.
    /// </summary>
    public ITransitionBuilder AutoTo(string targetId)
    => this.When("__AUTO_NEXT__", targetId);

    public Transition Build()
    => new (
        this._sourceId,
        this._condition,
        this._targetId
    );

}
