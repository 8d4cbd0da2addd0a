/*
 * Holds the assemblies, filters and white and black lists that decide which types
 * ServiceDiscoverer may treat as service definitions and which as implementations.
 */
using System;
using System.Collections.Generic;
using Eltavo.Miscellaneous.Attributes;
using System.Linq;
using System.Reflection;
using Eltavo.Miscellaneous.Extents;

namespace Eltavo.Ioc;

public class ServiceDiscoveryContext
{
  public HashSet<Type> BlackListedDefinitionsTypes { get; } = [];

  public HashSet<Type> BlackListedImplementationsTypes { get; } = [];

  public HashSet<Assembly> DefinitionsAssemblies { get; } = [];

  public HashSet<Assembly> ImplementationsAssemblies { get; } = [];

  public TypeFilter DefinitionFilter { get; set; }

  public TypeFilter ImplementationFilter { get; set; }
  public HashSet<Type> WhiteListedDefinitionsTypes { get; } = [];

  public HashSet<Type> WhiteListedImplementationsTypes { get; } = [];

  /// <summary>
  /// Assembly types pass through DefinitionFilter, whitelisted types are added without filtering,
  /// and blacklisted types are removed last, so a type on both lists is excluded. Each call rescans
  /// the assemblies.
  /// </summary>
  public IEnumerable<Type> GetAllowedTypesForSearchingServicesDefinition()
  {
    var types = DefinitionsAssemblies.SelectMany(c => c.GetLoadableTypes()).Where(IsValidDefinitionType).ToHashSet();
    types.AddRange(WhiteListedDefinitionsTypes);

    return types.Except(BlackListedDefinitionsTypes);
  }

  /// <summary>
  /// Follows the same rules as for definitions, using the implementation assemblies, filter and
  /// lists.
  /// </summary>
  public IEnumerable<Type> GetAllowedTypesForSearchingServicesImplementations()
  {
    var types = ImplementationsAssemblies.SelectMany(c => c.GetLoadableTypes()).Where(IsValidImplementationType).ToHashSet();
    types.AddRange(WhiteListedImplementationsTypes);

    return types.Except(BlackListedImplementationsTypes);
  }

  /// <summary>
  /// A null filter accepts every type.
  /// </summary>
  private bool IsValidDefinitionType(Type t)
  {
    return DefinitionFilter == null || DefinitionFilter(t);
  }

  private bool IsValidImplementationType(Type t)
  {
    return ImplementationFilter == null || ImplementationFilter(t);
  }

  public delegate bool TypeFilter(Type type);
}
