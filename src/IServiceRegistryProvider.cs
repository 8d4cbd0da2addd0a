/*
 * Contract for a disposable service provider whose scopes return this same contract and which
 * resolves all implementations registered for a type.
 */
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;

namespace Eltavo.Ioc;

public interface IServiceRegistryProvider : IServiceProvider, IDisposable, IAsyncDisposable
{
  IServiceRegistryScope CreateScope();

  IServiceRegistryScope CreateAsyncScope();

  IEnumerable<object> GetMultiServiceImplementations(Type type);

  IEnumerable<T> GetMultiServiceImplementations<T>();
}
