/*
 * Registry() builds a shared collection holding a singleton PluginA, a scoped disposable Tracked,
 * and three transient IPlugin entries. The last of those entries is a factory that returns null.
 * The tests check that the provider rejects scoped resolution at the root unless built with false.
 * They also check that scopes return one stable provider and dispose their services on either sync
 * or async disposal. Finally, they check that GetMultiServiceImplementations drops null results.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Eltavo.Ioc.Extents;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Eltavo.Ioc.Tests;

public interface IPlugin
{
}

public class PluginA : IPlugin
{
}

public class PluginB : IPlugin
{
}

public class Tracked : IDisposable
{
  public bool Disposed { get; private set; }

  /// <summary>
  /// Setting this flag lets the test observe that disposing the scope reached this instance.
  /// </summary>
  public void Dispose() => Disposed = true;
}

public class ServiceRegistryTests
{
  private static ServiceRegistry Registry()
  {
    var registry = new ServiceRegistry();
    registry.ServiceCollection.AddSingleton<PluginA>().AddScoped<Tracked>();
    // The null-returning factory is the entry the multi-service listing must skip.
    registry.ServiceCollection.AddTransient<IPlugin, PluginA>().AddTransient<IPlugin, PluginB>().AddTransient<IPlugin>(_ => null);
    return registry;
  }

  [Fact]
  public void ProviderResolvesAndGuardsScopedServicesAtTheRoot()
  {
    var registry = Registry();

    using var provider = registry.BuildServiceProvider();
    Assert.Same(provider.GetService<PluginA>(), provider.GetService<PluginA>());
    // A scoped service resolved from the root provider throws while scope validation is on.
    Assert.Throws<InvalidOperationException>(() => provider.GetService<Tracked>());

    using var lenient = registry.BuildServiceProvider(false);
    Assert.NotNull(lenient.GetService<Tracked>());
  }

  [Theory]
  [InlineData(false)]
  [InlineData(true)]
  public async Task ScopesHandOutWrappersAndDisposeTheirServices(bool async)
  {
    using var provider = Registry().BuildServiceProvider();

    var scope   = async ? provider.CreateAsyncScope() : provider.CreateScope();
    var wrapper = scope.ServiceProvider;
    Assert.Same(wrapper, scope.ServiceProvider);
    // Reading the provider through the IServiceScope cast must return the same instance as the
    // direct property.
    Assert.Same(wrapper, ((IServiceScope)scope).ServiceProvider);

    var tracked = wrapper.GetService<Tracked>();
    Assert.Same(tracked, wrapper.GetService<Tracked>());

    // A second scope gets its own Tracked, which confirms that scoped instances are per scope.
    using (var other = provider.CreateScope()) Assert.NotSame(tracked, other.ServiceProvider.GetService<Tracked>());

    if (async) await scope.DisposeAsync();
    else scope.Dispose();

    Assert.True(tracked.Disposed);
  }

  [Fact]
  public void MultiServiceListingSkipsNullsAtEveryLevel()
  {
    var registry       = Registry();
    using var provider = registry.BuildServiceProvider();
    using var scope    = provider.CreateScope();
    // This provider is built with the standard BuildServiceProvider, which shows the listing also
    // works on a provider that ServiceRegistry did not build.
    using var plain    = registry.ServiceCollection.BuildServiceProvider();
    var expected       = new[] { typeof(PluginA), typeof(PluginB) };

    Assert.Equal(expected, provider.GetMultiServiceImplementations(typeof(IPlugin)).Select(o => o.GetType()));
    Assert.Equal(expected, provider.GetMultiServiceImplementations<IPlugin>().Select(o => o.GetType()));
    Assert.Equal(expected, scope.ServiceProvider.GetMultiServiceImplementations<IPlugin>().Select(o => o.GetType()));
    Assert.Equal(expected, plain.GetMultiServiceImplementations<IPlugin>().Select(o => o.GetType()));
  }
}
