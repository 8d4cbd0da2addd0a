/*
 * The test checks which types the context allows for scanning. Assembly types pass through the
 * filter, whitelisted types are added, and blacklisted types are removed.
 */
using System;
using System.Linq;
using Xunit;

namespace Eltavo.Ioc.Tests;

public static class ContextUniverse
{
  public class Kept
  {
  }

  public class Banned
  {
  }
}

public class ServiceDiscoveryContextTests
{
  [Fact]
  public void AssembliesFiltersAndListsChooseTheTypes()
  {
    // The filters keep only ContextUniverse's nested types from the assembly, which are Kept and
    // Banned.
    var context = new ServiceDiscoveryContext
    {
      DefinitionFilter     = t => t.DeclaringType == typeof(ContextUniverse),
      ImplementationFilter = t => t.DeclaringType == typeof(ContextUniverse)
    };
    context.DefinitionsAssemblies.Add(typeof(ContextUniverse.Kept).Assembly);
    context.ImplementationsAssemblies.Add(typeof(ContextUniverse.Kept).Assembly);
    context.WhiteListedDefinitionsTypes.UnionWith([typeof(string), typeof(Uri)]);
    context.WhiteListedImplementationsTypes.UnionWith([typeof(string), typeof(Uri)]);
    // Uri is both whitelisted and blacklisted, and it is absent from the expected set, so the
    // blacklist wins.
    context.BlackListedDefinitionsTypes.UnionWith([typeof(ContextUniverse.Banned), typeof(Uri)]);
    context.BlackListedImplementationsTypes.UnionWith([typeof(ContextUniverse.Banned), typeof(Uri)]);

    // string's DeclaringType is null, yet it is expected, so whitelisted types bypass the filter.
    // The list is sorted by name: Kept comes before String.
    var expected = new[] { typeof(ContextUniverse.Kept), typeof(string) };

    Assert.Equal(expected, context.GetAllowedTypesForSearchingServicesDefinition().OrderBy(t => t.Name));
    Assert.Equal(expected, context.GetAllowedTypesForSearchingServicesImplementations().OrderBy(t => t.Name));
  }
}
