/*
 * Turns any value into a lowercase, culture-invariant token, with an empty string for null or
 * empty text.
 */
namespace NortaRel.Core;

public static class IceTaxonomy
{
    public static string Token(object? value)
    {
        string? text = value?.ToString();
        return string.IsNullOrEmpty(text) ? string.Empty : text.ToLowerInvariant();
    }
}
