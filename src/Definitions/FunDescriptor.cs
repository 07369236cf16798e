using Newtonsoft.Json.Linq;

namespace Brabevik.FunFlows.Definitions;

/// <summary>
/// A step as it is queued or stored: either a reference by id, looked up in the definition, or the
/// full descriptor.
/// </summary>
public interface IFunDescriptorRef
{
    string FunIdentifier { get; }

    T Match<T>(Func<FunIdRef, T> mapIdRef, Func<FunDescriptor, T> mapDescriptor);
}

public record FunIdRef(string FunIdentifier) : IFunDescriptorRef
{
    public T Match<T>(Func<FunIdRef, T> mapIdRef, Func<FunDescriptor, T> mapDescriptor) => mapIdRef(this);
}

public class FunDescriptor : IFunDescriptorRef
{
    public string FunIdentifier { get; set; } = null!;
    public string FunKind { get; set; } = null!;
    public string DisplayName { get; set; } = null!;
    public IList<ICmdBindFunInput> BindInputCmds { get; set; } = new List<ICmdBindFunInput>();
    public IList<ICmdBindOutput> BindOutputCmds { get; set; } = new List<ICmdBindOutput>();

    /// <summary>
    /// Values for the step object's properties, set by name when the step is activated.
    /// </summary>
    public IDictionary<string, JToken>? Extras { get; set; }

    public T Match<T>(Func<FunIdRef, T> mapIdRef, Func<FunDescriptor, T> mapDescriptor) => mapDescriptor(this);
}
