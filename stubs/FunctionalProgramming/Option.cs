/*
 * Small replacement for the FunctionalProgramming library, which no registry serves: the types
 * that the data-access layer builds its chains from. Written from its callers.
 */
namespace FunctionalProgramming;

public readonly struct Unit
{
    public static Unit Default => default;
}

/// <summary>
/// The value of Prelude.None; converts to an empty Option of any type.
/// </summary>
public readonly struct OptionNone;

public readonly struct Option<T>
{
    private Option(T value)
    {
        Value = value;
        IsSome = true;
    }

    internal bool IsSome { get; }
    internal T Value { get; }

    public static implicit operator Option<T>(T? value) => value is null ? default : new Option<T>(value);

    public static implicit operator Option<T>(OptionNone none) => default;

    public Option<T> ThrowIfNone<TException>() where TException : Exception, new() =>
        IsSome ? this : throw new TException();
}

/// <summary>
/// Either a value or the exception that stopped the chain producing it.
/// </summary>
public readonly struct Result<T>
{
    private Result(T value, Exception? error)
    {
        Value = value;
        Error = error;
    }

    internal T Value { get; }
    internal Exception? Error { get; }

    internal static Result<T> Success(T value) => new(value, null);

    internal static Result<T> Failure(Exception error) => new(default!, error);
}

/// <summary>
/// An immutable list.
/// </summary>
public sealed class FList<T> : IEnumerable<T>
{
    private readonly T[] _items;

    internal FList(IEnumerable<T> items) => _items = items.ToArray();

    public FList<T> Where(Func<T, bool> predicate) => new(_items.Where(predicate));

    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
