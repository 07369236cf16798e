/*
 * Result that re-queues one descriptor; FunInvoker exits the current step and pushes FunDescriptor
 * as pending, so that step runs again through the execute path.
 */
namespace Brabevik.FunFlows.Funs;

using System;

using Newtonsoft.Json.Linq;
using Brabevik.FunFlows.Definitions;

public sealed class RecurResult : IFunResult
{
    public RecurResult(FunDescriptor descriptor, JToken argument)
    {
        if (descriptor == null)
        {
            throw new ArgumentNullException(nameof(descriptor));
        }
        FunDescriptor = descriptor;
        Argument = argument;
    }

    public FunResultKinds ResultKind => FunResultKinds.RecurResult;

    /// <summary>
    /// Required; the constructor rejects null.
    /// </summary>
    public FunDescriptor FunDescriptor { get; }

    public bool CacheFunDescriptor { get; set; }

    public string Summary(){
        return $"RecurActResult[Activity={FunDescriptor.FunIdentifier}]";
    }

    public JToken Argument { get; }
}
