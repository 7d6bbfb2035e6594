/*
 * Checks that a string is exactly 64 hex digits, either case; null fails.
 */
using System;
using System.Linq;

namespace NortaRel.Services;

internal static class UpdateHashValidation
{
    public static bool IsValidSha256(string value)
    {
        return value is { Length: 64 } && value.All(Uri.IsHexDigit);
    }
}
