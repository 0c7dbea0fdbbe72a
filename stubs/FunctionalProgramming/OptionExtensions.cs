/*
 * Small replacement for the FunctionalProgramming library, which no registry serves: the chain
 * methods on Option and Task<Option>. A function runs only on Some; None passes through.
 * Written from its callers.
 */
namespace FunctionalProgramming;

public static class OptionExtensions
{
    public static Option<T> AsOption<T>(this T? value) where T : class => value;

    public static Task<Option<T>> AsTask<T>(this Option<T> option) => Task.FromResult(option);

    public static TResult Match<T, TResult>(this Option<T> option, Func<T, TResult> some, Func<TResult> none) =>
        option.IsSome ? some(option.Value) : none();

    /// <summary>
    /// Runs the same function whether the option holds a value or not.
    /// </summary>
    public static TResult MatchAll<T, TResult>(this Option<T> option, Func<TResult> func) => func();

    public static Option<TResult> Map<T, TResult>(this Option<T> option, Func<T, TResult> map) =>
        option.IsSome ? map(option.Value) : Prelude.None;

    public static async Task<Option<TResult>> Map<T, TResult>(this Option<T> option, Func<T, Task<TResult>> map) =>
        option.IsSome ? await map(option.Value) : Prelude.None;

    public static Option<TResult> Bind<T, TResult>(this Option<T> option, Func<T, Option<TResult>> bind) =>
        option.IsSome ? bind(option.Value) : Prelude.None;

    public static T Unwrap<T>(this Option<T> option) =>
        option.IsSome ? option.Value : throw new InvalidOperationException("The option holds no value.");

    public static async Task<T> Unwrap<T>(this Task<Option<T>> option) => (await option).Unwrap();

    public static async Task<T> GetOrElse<T>(this Task<Option<T>> option, Func<T> orElse) =>
        (await option).Match(value => value, orElse);

    public static Option<T> IfNone<T>(this Option<T> option, Action action)
    {
        if (!option.IsSome)
            action();

        return option;
    }

    public static Option<T> Tap<T>(this Option<T> option, Action<T> action)
    {
        if (option.IsSome)
            action(option.Value);

        return option;
    }

    public static async Task<Option<T>> Tap<T>(this Option<T> option, Func<T, Task> func)
    {
        if (option.IsSome)
            await func(option.Value);

        return option;
    }

    public static async Task<Option<T>> Tap<T>(this Task<Option<T>> option, Action<T> action) =>
        (await option).Tap(action);

    public static async Task Then<T>(this Task<Option<T>> option, Func<T, Task> func) =>
        await (await option).Tap(func);

    public static FList<T> ToFList<T>(this IEnumerable<T> items) => new(items);
}
