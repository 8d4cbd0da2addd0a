// Stand-in for the maker's Miscellaneous library: type helpers that ServiceDiscoverer calls.
using System;

namespace Eltavo.Miscellaneous.Extents;

public static class TypeExtent
{
  /// <summary>
  /// The closed type, or null where the arguments don't fit the type or break a constraint.
  /// </summary>
  public static Type TryMakeGenericType(this Type type, Type[] arguments)
  {
    try
    {
      return type.MakeGenericType(arguments);
    }
    catch (Exception e) when (e is ArgumentException or InvalidOperationException)
    {
      return null;
    }
  }
}
