/*
 * Declares the error records a flow run can report, each naming the flow instance it concerns and
 * adding the current status or signal names where they matter.
 */
using Brabevik.FunFlows.Definitions;
using Brabevik.FunFlows.Funs;

namespace Brabevik.FunFlows.Flows;


public record FlowErr_NoEntry(string InstanceId): IFlowRunError;
public record FlowErr_AlreadyStarted(string InstanceId, FlowStatus CurrentStatus): IFlowRunError;

public record FlowErr_NotYetStarted(string InstanceId): IFlowRunError;

public record FlowErr_AlreadyCompleted(string InstanceId, FlowStatus CurrentStatus): IFlowRunError;

public record FlowErr_NotWaitForSignal(string InstanceId, string InputSignalName, IList<string> ExpectedSignals): IFlowRunError{
    /// <summary>
    /// A record's generated text would show the list's type name, so the expected names are joined
    /// instead: for a and b the text ends with ExpectedSignalNames=a,b).
    /// </summary>
    public override string ToString()
    {
        return 
            $"{typeof(FlowErr_NotWaitForSignal)}(InstanceId={this.InstanceId}, InputSignalName={this.InputSignalName}, ExpectedSignalNames={string.Join(",",this.ExpectedSignals)})";
    }
}

public record FlowErr_RuntimeErr(string InstanceId, string Msg): IFlowRunError;

public record FlowErr_AlreadyBlocked(string InstanceId): IFlowRunError;

public record FlowErr_SubCalling(string InstanceId): IFlowRunError;
