// Stand-in for the maker's Miscellaneous library: marks a service definition for ServiceDiscoverer.
using System;
using Microsoft.Extensions.DependencyInjection;

namespace Eltavo.Miscellaneous.Attributes;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface)]
public class ServiceAttribute : Attribute
{
  public ServiceAttribute()
  {
  }

  public ServiceAttribute(ServiceLifetime lifetime)
  {
    Lifetime = lifetime;
  }

  /// <summary>
  /// Wins over the discoverer's default lifetime when set.
  /// </summary>
  public ServiceLifetime? Lifetime { get; }

  /// <summary>
  /// An optional definition with no implementation is dropped instead of throwing.
  /// </summary>
  public bool Optional { get; set; }
}
