/*
 * Next-step result whose targets are computed once in the constructor from the definition's
 * transitions leaving Source. FunInvoker exits the current step and pushes Targets as pending, and
 * it pushes nothing when the list is empty.
 */
namespace Brabevik.FunFlows.Funs;

using System;
using System.Collections.Generic;
using System.Linq;
using Brabevik.FunFlows.Utils;
using Brabevik.FunFlows.Definitions;

public sealed class NextResult : IFunResult
{
    public NextResult(FlowDefinition def, FunDescriptor source, IList<string> conditions){
        if(def == null){
            throw new ArgumentNullException(nameof(def));
        }
        if(conditions == null){
            throw new ArgumentNullException(nameof(conditions));
        }
        Source = source;
        Conditions = conditions;

        // Conditions are taken in order, and each keeps the transitions from Source whose
        // Condition matches it exactly. For example, with conditions [a, b] and transitions S→X on
        // a, S→Y on b and S→Z on c, the result is S→X, S→Y. A condition listed twice yields its
        // transitions twice.
        Transitions = conditions.SelectMany(c => def.Trans.Where(t => t != null && t.SourceId == Source.FunIdentifier && t.Condition == c).ToList()).ToList();
        // Each TargetId must match exactly one step in the definition: a missing step throws here,
        // and a duplicate id makes SingleOrDefault throw.
        Targets = Transitions.Where(t => t != null)
                             .Select(t => def.Funs.SingleOrDefault(i => i.FunIdentifier == t.TargetId) ?? throw new Exception($"没有source={source.FunIdentifier}且target={t.TargetId}的转换！")).ToList();
    }

    /// <summary>
    /// Uses the step's Descriptor as the source of the transitions.
    /// </summary>
    public NextResult(FlowDefinition def, IFun source, IList<string> conditions) : this(def, source.Descriptor, conditions){
    }

    public IList<string> Conditions { get; }

    public FunDescriptor Source { get; }

    public IList<FunDescriptor> Targets { get; }

    private IList<Transition> Transitions { get; }

    public FunResultKinds ResultKind => FunResultKinds.NextResult;

    public string Summary()
    {
        var conditionsDesc = this.Conditions == null ? string.Empty : string.Join(",", this.Conditions);
        var targetsDesc = this.Targets == null ? string.Empty : string.Join(",", this.Targets.Select(t => $"Activity(Id={t.FunIdentifier})"));
        var desc = $"NextActResult[Src={this.Source.FunIdentifier}。Conditions={conditionsDesc}。Dst={targetsDesc}]";
        return desc;
    }
}
