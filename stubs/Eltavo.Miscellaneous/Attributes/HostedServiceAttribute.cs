// Stand-in for the maker's Miscellaneous library: marks a hosted service for ServiceDiscoverer.
using System;

namespace Eltavo.Miscellaneous.Attributes;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface)]
public class HostedServiceAttribute : Attribute
{
}
