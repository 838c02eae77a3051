namespace Oblatix.CyveTor.Shared;

using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

public static class StringExtensions
{
  public static bool IsNullOrEmpty(this string? value) => string.IsNullOrEmpty(value);

  public static bool EqualsIgnoreCase(this string? value, string? other) => string.Equals(value, other, StringComparison.OrdinalIgnoreCase);

  public static bool IsAny<T>(this IEnumerable<T>? items) => items?.Any() == true;

  /// <summary>
  /// The lower-case hex SHA-512 of the UTF-8 text.
  /// </summary>
  public static string ToSha512(this string value) => Convert.ToHexStringLower(SHA512.HashData(Encoding.UTF8.GetBytes(value)));

  /// <summary>
  /// The UTF-8 text of gzip-compressed bytes given in base64.
  /// </summary>
  public static string FromCompressedBase64String(this string value)
  {
    using var gzip = new GZipStream(new MemoryStream(Convert.FromBase64String(value)), CompressionMode.Decompress);
    using var reader = new StreamReader(gzip, Encoding.UTF8);
    return reader.ReadToEnd();
  }
}

public static class Verbose
{
  /// <summary>
  /// Logs the message when the condition does not hold; the caller goes on either way.
  /// </summary>
  public static void Assert(bool condition, string message)
  {
    if (!condition)
      Logging.ApplicationLog.WriteInfo("Assertion failed: " + message);
  }
}
