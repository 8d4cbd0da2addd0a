/*
 * Builds a Microsoft.Extensions.DependencyInjection provider from a lazily created service
 * collection and wraps it, and each scope it creates, in the registry's provider and scope
 * interfaces. Wrappers forward resolution to the inner provider, filter nulls from multi-service
 * lookups, and pass disposal through, asynchronously where the inner object supports it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;

namespace Eltavo.Ioc;

public class ServiceRegistry
{
  private IServiceCollection _serviceCollection;

  /// <summary>
  /// Each call builds a separate provider from the collection as it stands; validateScope sets the
  /// built-in scope validation.
  /// </summary>
  public IServiceRegistryProvider BuildServiceProvider(bool validateScope = true)
  {
    return new ServiceRegistryProvider(this, ServiceCollection.BuildServiceProvider(validateScope));
  }

  public IServiceCollection ServiceCollection
  {
    // Created on first read, so registrations can be added before any collection is assigned;
    // assigning replaces it, and earlier registrations stay with the old one.
    get => _serviceCollection ?? (_serviceCollection = new ServiceCollection());
    set => _serviceCollection = value;
  }

  private sealed class ServiceRegistryProvider : IServiceRegistryProvider
  {
    private readonly ServiceRegistry _serviceRegistry;
    private readonly IServiceProvider _serviceProvider;

    public ServiceRegistryProvider(ServiceRegistry serviceRegistry, IServiceProvider provider)
    {
      _serviceRegistry = serviceRegistry;
      _serviceProvider = provider;
    }

    public object GetService(Type serviceType)
    {
      return _serviceProvider.GetService(serviceType);
    }

    public IServiceRegistryScope CreateScope()
    {
      return new ServiceRegistryScope(_serviceProvider.CreateScope(), _serviceRegistry);
    }

    public IServiceRegistryScope CreateAsyncScope()
    {
      return new ServiceRegistryScope(_serviceProvider.CreateAsyncScope(), _serviceRegistry);
    }

    public IEnumerable<object> GetMultiServiceImplementations(Type type)
    {
      return _serviceProvider.GetServices(type).Where(o => o != null);
    }

    public IEnumerable<T> GetMultiServiceImplementations<T>()
    {
      return _serviceProvider.GetServices<T>().Where(o => o != null);
    }

    public void Dispose()
    {
      (_serviceProvider as IDisposable)?.Dispose();
    }

    /// <summary>
    /// Prefers the inner provider's async disposal and falls back to Dispose when it has none.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
      if (_serviceProvider is IAsyncDisposable d)
        await d.DisposeAsync();
      else
        Dispose();
    }
  }

  private sealed class ServiceRegistryScope : IServiceRegistryScope
  {
    private readonly ServiceRegistry _serviceRegistry;
    private readonly IServiceScope _scope;

    private IServiceRegistryProvider _serviceProvider;

    public ServiceRegistryScope(IServiceScope scope, ServiceRegistry serviceRegistry)
    {
      _scope           = scope;
      _serviceRegistry = serviceRegistry;
    }

    /// <summary>
    /// Disposes the wrapper provider, if one was created, before the scope, in the same order as
    /// Dispose.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
      if (_serviceProvider is IAsyncDisposable d)
        await d.DisposeAsync();
      else
        _serviceProvider?.Dispose();

      if (_scope is IAsyncDisposable ad)
        await ad.DisposeAsync();
      else
        _scope.Dispose();
    }

    public void Dispose()
    {
      _serviceProvider?.Dispose();
      _scope.Dispose();
    }

    IServiceProvider IServiceScope.ServiceProvider => ServiceProvider;

    /// <summary>
    /// The wrapper is created once, on first access, around the scope's own provider; the explicit
    /// IServiceScope property returns the same instance.
    /// </summary>
    public IServiceRegistryProvider ServiceProvider => _serviceProvider ?? (_serviceProvider = new ServiceRegistryProvider(_serviceRegistry, _scope.ServiceProvider));
  }
}
