// Stand-in for the maker's Miscellaneous library: collection helpers that ServiceDiscoveryContext calls.
using System.Collections.Generic;

namespace Eltavo.Miscellaneous.Extents;

public static class CollectionExtent
{
  public static void AddRange<T>(this ICollection<T> collection, IEnumerable<T> items)
  {
    foreach (var item in items) collection.Add(item);
  }
}
