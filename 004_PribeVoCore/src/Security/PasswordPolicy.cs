using System.Security.Cryptography;

namespace PribeVo.Core.Security;

/// <summary>
/// Only the minimum length decides whether a password is accepted; the character classes only
/// feed the strength checklist shown beside the password box.
/// </summary>
public static class PasswordPolicy
{
    public const int MinimumLength = 6;

    private const string Uppercase = "ABCDEFGHJKLMNPQRSTUVWXYZ";
    private const string Lowercase = "abcdefghijkmnopqrstuvwxyz";
    private const string Digits = "23456789";
    private const string Symbols = "!@#$%*?-_";

    public sealed record Result(
        bool HasMinimumLength,
        bool HasUppercase,
        bool HasLowercase,
        bool HasDigit,
        bool HasSymbol)
    {
        public bool IsAcceptable => HasMinimumLength;
    }

    public static Result Evaluate(string? password)
    {
        var value = password ?? string.Empty;
        return new Result(
            value.Length >= MinimumLength,
            value.Any(char.IsUpper),
            value.Any(char.IsLower),
            value.Any(char.IsDigit),
            value.Any(ch => !char.IsLetterOrDigit(ch) && !char.IsWhiteSpace(ch)));
    }

    public static bool IsAcceptable(string? password) => Evaluate(password).IsAcceptable;

    /// <summary>
    /// A random password with at least one character of each class, without look-alike characters
    /// (0/O, 1/l/I), drawn from the cryptographic generator.
    /// </summary>
    public static string GenerateTemporary(int length)
    {
        var size = Math.Max(length, MinimumLength);
        var classes = new[] { Uppercase, Lowercase, Digits, Symbols };
        var all = string.Concat(classes);
        var chars = new char[size];
        for (var i = 0; i < size; i++)
        {
            var source = i < classes.Length ? classes[i] : all;
            chars[i] = source[RandomNumberGenerator.GetInt32(source.Length)];
        }

        RandomNumberGenerator.Shuffle(chars.AsSpan());
        return new string(chars);
    }
}
