/*
 * These tests run ServiceDiscoverer over small, hand-picked type sets. They check how services are
 * sorted into lifetime maps, how every implementation of a multi-service is kept, and how hosted
 * services are collected. The expected results show open generic definitions and workers being
 * closed over candidate types that meet their constraints, with User and Order closing anything
 * bound to IEntity. Discovery throws ArgumentException when a required definition has no
 * implementation, or when a type marked hosted is not an IHostedService.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Eltavo.Miscellaneous.Attributes;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace Eltavo.Ioc.Tests;

public interface IEntity
{
}

public class User : IEntity
{
}

public class Order : IEntity
{
}

[Service]
public interface IClock
{
}

public class Clock : IClock
{
}

[Service(ServiceLifetime.Singleton)]
public interface ICache
{
}

public class Cache : ICache
{
}

[Service]
public interface IRepository<T> where T : IEntity
{
}

public class Repository<T> : IRepository<T> where T : IEntity
{
}

/// <summary>
/// This concrete implementation is expected to win over Repository&lt;User&gt; for
/// IRepository&lt;User&gt;.
/// </summary>
public class UserRepository : IRepository<User>
{
}

/// <summary>
/// Nothing implements IMissing, so discovering it alone must throw.
/// </summary>
[Service]
public interface IMissing
{
}

/// <summary>
/// Optional lets IMaybe be dropped silently instead of throwing, even though it also lacks an
/// implementation.
/// </summary>
[Service(Optional = true)]
public interface IMaybe
{
}

[MultiService(ServiceLifetime.Singleton)]
public interface IStep
{
}

public class FirstStep : IStep
{
}

public class SecondStep : IStep
{
}

[MultiService]
public interface IHandler<T> where T : IEntity
{
}

public class LogHandler<T> : IHandler<T> where T : IEntity
{
}

public class UserHandler : IHandler<User>
{
}

[MultiService]
public interface IReferenceHandler<T> where T : class
{
}

/// <summary>
/// Color is a value type, so it fails the class constraint when the test tries to close this type.
/// </summary>
public class ReferenceHandler<T> : IReferenceHandler<T> where T : class
{
}

// No scanned type is IDisposable, so TKey has no candidate while T has some.
[MultiService]
public interface IPairHandler<TKey, T> where TKey : IDisposable where T : IEntity
{
}

public enum Color
{
  Red
}

[HostedService]
public class Heartbeat : IHostedService
{
  public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

  public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}

[HostedService]
public class Worker<T> : Heartbeat where T : IEntity
{
}

[HostedService]
public class PairWorker<TKey, T> : Heartbeat where TKey : IDisposable where T : IEntity
{
}

/// <summary>
/// The class is marked hosted but does not implement IHostedService, which the test expects to be
/// rejected.
/// </summary>
[HostedService]
public class NotHosted
{
}

public class ServiceDiscovererTests
{
  /// <summary>
  /// Each test scans only the types it names, as both definitions and implementations.
  /// </summary>
  private static ServiceDiscoverer Discoverer(params Type[] types)
  {
    var context = new ServiceDiscoveryContext();
    context.WhiteListedDefinitionsTypes.UnionWith(types);
    context.WhiteListedImplementationsTypes.UnionWith(types);
    return new ServiceDiscoverer(context);
  }

  [Fact]
  public void ServicesLandInTheirLifetimeMaps()
  {
    var discoverer = Discoverer(typeof(IClock), typeof(Clock), typeof(ICache), typeof(Cache), typeof(IMaybe), typeof(IEntity), typeof(User), typeof(Order),
                                typeof(IRepository<>), typeof(Repository<>), typeof(UserRepository));

    // Scoped is the fallback lifetime: IClock carries no lifetime and lands in the scoped map,
    // while ICache's own Singleton wins.
    discoverer.DiscoveringServices(ServiceLifetime.Scoped);

    Assert.Equal(typeof(Clock), discoverer.FoundScopedServices[typeof(IClock)]);
    Assert.Equal(typeof(Cache), discoverer.FoundSingletonServices[typeof(ICache)]);
    Assert.Equal(typeof(UserRepository), discoverer.FoundScopedServices[typeof(IRepository<User>)]);
    // No concrete repository exists for Order, so the open Repository<> is closed over Order
    // instead.
    Assert.Equal(typeof(Repository<Order>), discoverer.FoundScopedServices[typeof(IRepository<Order>)]);
    Assert.DoesNotContain(typeof(IMaybe), discoverer.FoundScopedServices.Keys);
    Assert.Empty(discoverer.FoundTransientServices);

    Assert.Throws<ArgumentException>(() => Discoverer(typeof(IMissing)).DiscoveringServices());
  }

  [Fact]
  public void MultiServicesKeepEveryImplementation()
  {
    var discoverer = Discoverer(typeof(IStep), typeof(FirstStep), typeof(SecondStep), typeof(IEntity), typeof(User), typeof(Order),
                                typeof(IHandler<>), typeof(LogHandler<>), typeof(UserHandler));

    discoverer.DiscoveringMultiServices();

    // The results are sorted by name because the test does not rely on any particular discovery
    // order.
    Assert.Equal([typeof(FirstStep), typeof(SecondStep)], discoverer.MultiServiceTypes[typeof(IStep)].OrderBy(t => t.Name));
    Assert.Contains(typeof(IStep), discoverer.FoundSingletonServices.Keys);
    // IHandler<User> keeps both the closed LogHandler<User> and the concrete UserHandler.
    Assert.Equal([typeof(LogHandler<User>), typeof(UserHandler)], discoverer.MultiServiceTypes[typeof(IHandler<User>)].OrderBy(t => t.Name));
    Assert.Equal([typeof(LogHandler<Order>)], discoverer.MultiServiceTypes[typeof(IHandler<Order>)]);

    // A struct candidate breaks the class constraint, so only that combination is skipped.
    var constrained = Discoverer(typeof(IReferenceHandler<>), typeof(ReferenceHandler<>), typeof(Color), typeof(User));
    constrained.DiscoveringMultiServices();
    Assert.Equal([typeof(IReferenceHandler<User>)], constrained.MultiServiceTypes.Keys);
    Assert.Equal([typeof(ReferenceHandler<User>)], constrained.MultiServiceTypes[typeof(IReferenceHandler<User>)]);

    // A parameter with no candidate leaves no combination to close.
    var unmatched = Discoverer(typeof(IPairHandler<,>), typeof(User));
    unmatched.DiscoveringMultiServices();
    Assert.Empty(unmatched.MultiServiceTypes);
  }

  [Fact]
  public void HostedServicesAreCollected()
  {
    var discoverer = Discoverer(typeof(Heartbeat), typeof(Worker<>), typeof(IEntity), typeof(User), typeof(Order));

    discoverer.DiscoveringHostedServices();

    // The sort uses ToString because both Worker types share the Name "Worker`1". Full names order
    // Heartbeat before Worker, and Order before User.
    Assert.Equal([typeof(Heartbeat), typeof(Worker<Order>), typeof(Worker<User>)], discoverer.HostedServices.OrderBy(t => t.ToString()));
    Assert.Throws<ArgumentException>(() => Discoverer(typeof(NotHosted)).DiscoveringHostedServices());

    var unmatched = Discoverer(typeof(PairWorker<,>), typeof(User));
    unmatched.DiscoveringHostedServices();
    // With no IDisposable candidate for TKey, PairWorker is never closed, so nothing is collected.
    Assert.Empty(unmatched.HostedServices);
  }
}
