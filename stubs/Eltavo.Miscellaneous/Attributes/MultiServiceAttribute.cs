// Stand-in for the maker's Miscellaneous library: marks a definition whose implementations are all
// kept by ServiceDiscoverer.
using System;
using Microsoft.Extensions.DependencyInjection;

namespace Eltavo.Miscellaneous.Attributes;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface)]
public class MultiServiceAttribute : Attribute
{
  public MultiServiceAttribute()
  {
  }

  public MultiServiceAttribute(ServiceLifetime lifetime)
  {
    Lifetime = lifetime;
  }

  /// <summary>
  /// Wins over the discoverer's default lifetime when set.
  /// </summary>
  public ServiceLifetime? Lifetime { get; }
}
