/*
 * Result that blocks a descriptor until the named signal arrives; FunInvoker exits the current
 * step only when the descriptor differs, and it throws when the descriptor is null.
 */
namespace Brabevik.FunFlows.Funs;

using System;
using Brabevik.FunFlows.Utils;
using Brabevik.FunFlows.Definitions;

public class SuspendResult : IFunResult
{
    public SuspendResult(FunDescriptor descriptor, string signalName)
    {
        this.FunDescriptor = descriptor;
        // A signal name is required; the descriptor is checked only later, in FunInvoker.
        this.SignalName = signalName ?? throw new ArgumentNullException(nameof(signalName));
    }

    public const string DEFAULT_SIGNAL_NAME = "AUTO_RESUME";
    public FunDescriptor FunDescriptor { get; }

    public string SignalName { get; }

    public bool CacheFunDescriptor { get; set; }

    public FunResultKinds ResultKind => FunResultKinds.SuspendResult;

    public string Summary() => $"Suspend: FunId={FunDescriptor?.FunIdentifier}";
}
