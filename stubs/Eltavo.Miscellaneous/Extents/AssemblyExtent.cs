// Stand-in for the maker's Miscellaneous library: assembly helpers that ServiceDiscoveryContext calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Eltavo.Miscellaneous.Extents;

public static class AssemblyExtent
{
  /// <summary>
  /// The assembly's types; where some fail to load, the ones that did.
  /// </summary>
  public static IEnumerable<Type> GetLoadableTypes(this Assembly assembly)
  {
    try
    {
      return assembly.GetTypes();
    }
    catch (ReflectionTypeLoadException e)
    {
      return e.Types.Where(t => t != null);
    }
  }
}
