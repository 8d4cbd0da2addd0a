/*
 * Scope whose ServiceProvider property is retyped to the registry provider contract.
 */
using Microsoft.Extensions.DependencyInjection;
using System;

namespace Eltavo.Ioc;

public interface IServiceRegistryScope : IServiceScope, IAsyncDisposable
{
  new IServiceRegistryProvider ServiceProvider { get; }
}
