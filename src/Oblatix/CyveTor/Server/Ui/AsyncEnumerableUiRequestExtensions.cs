/*
 * Writes an async sequence as newline-delimited JSON, flushing after each compact JSON item so a
 * reader can use items as they arrive.
 */
namespace Oblatix.CyveTor.Server.Ui;

using System.Text.Json;
using Oblatix.CyveTor.Shared.Ui;

public static class AsyncEnumerableUiRequestExtensions
{
  private static readonly byte[] NewLine = "\n"u8.ToArray();

  public static async Task WriteToNdJsonStreamAsync<T>(this IAsyncEnumerable<T> items, Stream stream, CancellationToken cancellationToken = default)
  {
    await using var iter = items.WithCancellation(cancellationToken).GetAsyncEnumerator();

    while (await iter.MoveNextAsync())
    {
      // Serialization gets no token, so a started item is written whole; cancellation is seen
      // between items.
      await JsonSerializer.SerializeAsync(stream, iter.Current, UiRequestJsonOptions.DefaultNotIndented, CancellationToken.None);
      await stream.WriteAsync(NewLine, cancellationToken);
      await stream.FlushAsync(cancellationToken);
    }
  }
}
