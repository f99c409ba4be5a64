namespace Oblatix.ManicTime.Shared.Helpers;

public static class StringHelpers
{
    /// <summary>
    /// Ordinal and culture-independent; two nulls are equal.
    /// </summary>
    public static bool EqualsIgnoringCase(this string? value, string? other) =>
        string.Equals(value, other, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The message names the type, for example "String is not set."
    /// </summary>
    public static void AssertNotNull<T>(this T? value) where T : class
    {
        if (value == null)
        {
            throw new InvalidOperationException($"{typeof(T).Name} is not set.");
        }
    }
}
