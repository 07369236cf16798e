namespace Brabevik.FunFlows.Definitions;

public class FlowDefinition
{
    public string Id { get; set; } = null!;
    public string? Code { get; set; }
    public string DisplayName { get; set; } = null!;
    public string Version { get; set; } = null!;
    public string? Area { get; set; }
    public string Kind { get; set; } = null!;
    public string? EntryId { get; set; }
    public IList<FunDescriptor> Funs { get; set; } = new List<FunDescriptor>();
    public IList<Transition> Trans { get; set; } = new List<Transition>();

    /// <summary>
    /// When the definition object was made; the repositories order by it, newest first.
    /// </summary>
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.Now;
}

public record Transition(string SourceId, string Condition, string TargetId);
