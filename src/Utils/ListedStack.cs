namespace Brabevik.FunFlows.Utils;

/// <summary>
/// A list used as a stack: its top is the last item.
/// </summary>
public class ListedStack<T> : List<T>
{
    public ListedStack()
    {
    }

    public ListedStack(IEnumerable<T> items) : base(items)
    {
    }

    public void Push(T item) => this.Add(item);

    public T Peek() => this[this.Count - 1];
}
