/*
 * Removes one matching occurrence per given item; absent items are skipped.
 */
namespace Oblatix.CyveTor.Shared.Helpers;

public static class CollectionExtensions
{
  public static void RemoveRange<T>(this List<T> list, IEnumerable<T> items)
  {
    foreach (var item in items)
      list.Remove(item);
  }
}
