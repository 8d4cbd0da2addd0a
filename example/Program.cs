/*
 * Main scans the program's own assembly for both service definitions and implementations, then
 * runs the three discovery passes. It copies what they found into a ServiceRegistry's collection.
 * A definition listed in MultiServiceTypes becomes one descriptor per implementation, and each
 * hosted type becomes an IHostedService singleton. All discovery calls must finish before Register
 * reads the maps. The built provider then resolves the greeter, names the hosted services, and
 * lists the shapes both at the root and inside a scope.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Eltavo.Miscellaneous.Attributes;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Eltavo.Ioc.Example;

[Service(ServiceLifetime.Singleton)]
public interface IGreeter
{
  string Greet(string name);
}

public class Greeter : IGreeter
{
  public string Greet(string name) => $"Hello, {name}!";
}

[MultiService]
public interface IShape
{
  double Area { get; }
}

public class Square : IShape
{
  /// <summary>
  /// Square reports 4, which Describe prints as "Square 4.00"; Circle prints as "Circle 3.14".
  /// </summary>
  public double Area => 2 * 2;
}

public class Circle : IShape
{
  public double Area => Math.PI;
}

[HostedService]
public class Heartbeat : IHostedService
{
  public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

  public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}

public static class Program
{
  public static void Main()
  {
    var context = new ServiceDiscoveryContext();
    context.DefinitionsAssemblies.Add(typeof(Program).Assembly);
    context.ImplementationsAssemblies.Add(typeof(Program).Assembly);

    var discoverer = new ServiceDiscoverer(context);
    discoverer.DiscoveringServices();
    discoverer.DiscoveringMultiServices();
    discoverer.DiscoveringHostedServices();

    // The lifetime maps keep one implementation per definition; multi-services take all of theirs.
    var registry = new ServiceRegistry();
    // For a multi-service definition, this ignores the single mapped implementation and adds one
    // descriptor for each listed type, so IShape yields Square and Circle if it appears in a
    // lifetime map.
    void Register(IDictionary<Type, Type> found, ServiceLifetime lifetime)
    {
      foreach (var (definition, implementation) in found)
        foreach (var type in discoverer.MultiServiceTypes.TryGetValue(definition, out var all) ? all : [implementation])
          registry.ServiceCollection.Add(new ServiceDescriptor(definition, type, lifetime));
    }

    Register(discoverer.FoundSingletonServices, ServiceLifetime.Singleton);
    Register(discoverer.FoundScopedServices, ServiceLifetime.Scoped);
    Register(discoverer.FoundTransientServices, ServiceLifetime.Transient);
    // Registering each hosted type separately under IHostedService lets GetServices at the next
    // step return them all.
    foreach (var type in discoverer.HostedServices) registry.ServiceCollection.AddSingleton(typeof(IHostedService), type);

    using var provider = registry.BuildServiceProvider();
    Console.WriteLine(provider.GetRequiredService<IGreeter>().Greet("world"));
    Console.WriteLine($"Hosted: {string.Join(", ", provider.GetServices<IHostedService>().Select(s => s.GetType().Name))}");
    Console.WriteLine($"Shapes at the root: {Describe(provider.GetMultiServiceImplementations<IShape>())}");

    // Declared after the provider, the scope is disposed first when Main ends.
    using var scope = provider.CreateScope();
    Console.WriteLine($"Shapes in a scope: {Describe(scope.ServiceProvider.GetMultiServiceImplementations<IShape>())}");
  }

  private static string Describe(IEnumerable<IShape> shapes) => string.Join(", ", shapes.Select(s => $"{s.GetType().Name} {s.Area:0.00}"));
}
