/*
 * Result that sends the flow straight to one descriptor; FunInvoker exits the current step and
 * queues Descriptor as pending, or queues nothing when Descriptor is null.
 */
namespace Brabevik.FunFlows.Funs;

using Brabevik.FunFlows.Utils;
using Brabevik.FunFlows.Definitions;

/// <summary>
/// 直接跳转流程(无视一切「活动间关系」)
/// </summary>
public class GotoResult: IFunResult{
    public GotoResult(FunDescriptor descriptor){
        this.Descriptor = descriptor;
    }

    public FunDescriptor Descriptor { get; }

    public FunResultKinds ResultKind => FunResultKinds.GotoResult;

    public bool CacheFunDescriptor { get; set; }

    public string Summary() => $"GoTo: FunId={Descriptor?.FunIdentifier}";
}
