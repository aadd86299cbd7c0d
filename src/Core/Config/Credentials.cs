/*
 * Makes and checks the nine-digit session numbers and random passwords, and formats numbers for
 * display. All randomness comes from the cryptographic random generator.
 */
using System.Security.Cryptography;

namespace RemoteDesktop.Core.Config;

/// <summary>Session and meeting numbers (9 digits) and their passwords.</summary>
public static class Credentials
{
    /// <summary>
    /// 31 characters, leaving out i, l, o, 0 and 1.
    /// </summary>
    private const string PasswordChars = "abcdefghjkmnpqrstuvwxyz23456789";

    /// <summary>Groups the digits in threes: "123456789" is shown as "123 456 789".</summary>
    public static string FormatSessionId(string id)
    {
        // Non-digits are dropped first, so "12345678" and "123-456-78" both give "123 456 78".
        // With no digits, the input comes back unchanged and null gives an empty string.
        var digits = new string((id ?? "").Where(char.IsDigit).ToArray());
        if (digits.Length == 0)
            return id ?? "";

        var groups = new List<string>();
        for (var i = 0; i < digits.Length; i += 3)
            groups.Add(digits.Substring(i, Math.Min(3, digits.Length - i)));
        return string.Join(" ", groups);
    }

    /// <summary>
    /// Exactly nine ASCII digits, without a leading zero.
    /// </summary>
    public static bool IsValidSessionId(string id) =>
        id is { Length: 9 } && id.All(char.IsAsciiDigit) && id[0] != '0';

    /// <summary>
    /// 100,000,000 plus a value from 0 to 899,999,999 always gives nine digits with a non-zero
    /// first digit, so the result passes IsValidSessionId.
    /// </summary>
    public static string NewSessionId() => (100_000_000 + Next(900_000_000)).ToString();

    public static string NewPassword(int length = 8)
    {
        var chars = new char[length];
        for (var i = 0; i < length; i++)
            chars[i] = PasswordChars[Next(PasswordChars.Length)];
        return new string(chars);
    }

    private static int Next(int max)
    {
        var bytes = new byte[4];
        using (var rng = RandomNumberGenerator.Create())
            rng.GetBytes(bytes);
        // Four random bytes are read as an unsigned number and reduced modulo max, giving 0 to
        // max-1.
        return (int)(BitConverter.ToUInt32(bytes, 0) % (uint)max);
    }
}
