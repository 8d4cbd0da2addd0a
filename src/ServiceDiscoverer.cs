/*
 * Scans the definition types a ServiceDiscoveryContext allows for service, multi-service and
 * hosted-service attributes, and pairs each one with implementation types drawn from the context's
 * implementation set. Generic definitions are closed with the argument tuples a TypeCombinator
 * builds from candidates that satisfy each parameter's constraints. Each closed form is then
 * matched against non-generic implementations or same-arity generic ones. Results build up in
 * per-lifetime dictionaries, a multi-service map and a hosted-service set, which callers read
 * after calling the Discovering methods; nothing here registers them in a container. Calling a
 * Discovering method again overwrites entries keyed by the same definition.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Eltavo.Miscellaneous.Attributes;
using Eltavo.Miscellaneous.Extents;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Eltavo.Ioc;

public partial class ServiceDiscoverer
{
  public ServiceDiscoveryContext Context
  {
    get;
    set;
  }

  /// <summary>
  /// Maps each multi-service definition, generic ones stored per closed form, to every
  /// implementation found for it; an empty array is stored when none exist.
  /// </summary>
  protected readonly IDictionary<Type, Type[]> _multiServiceTypes = new ConcurrentDictionary<Type, Type[]>();
  public IDictionary<Type, Type[]> MultiServiceTypes => _multiServiceTypes;

  /// <summary>
  /// Single-implementation results keyed by definition type; a later write for the same definition
  /// replaces the earlier implementation.
  /// </summary>
  protected readonly IDictionary<Type, Type> _foundSingletonServices = new ConcurrentDictionary<Type, Type>();
  public IDictionary<Type, Type> FoundSingletonServices => _foundSingletonServices;

  protected readonly IDictionary<Type, Type> _foundTransientServices = new ConcurrentDictionary<Type, Type>();
  public IDictionary<Type, Type> FoundTransientServices => _foundTransientServices;

  protected readonly IDictionary<Type, Type> _foundScopedServices = new ConcurrentDictionary<Type, Type>();
  public IDictionary<Type, Type> FoundScopedServices => _foundScopedServices;

  /// <summary>
  /// Implementation types of hosted services; the set drops repeats when two definitions resolve to
  /// the same class.
  /// </summary>
  protected readonly HashSet<Type> _hostedServices = [];
  public HashSet<Type> HostedServices => _hostedServices;

  /// <summary>
  /// With no context a default one is used, whose assembly sets start empty, so searches see only
  /// whitelisted types until assemblies are added.
  /// </summary>
  public ServiceDiscoverer(ServiceDiscoveryContext context = null)
  {
    Context = context ?? new ServiceDiscoveryContext();
  }

  /// <summary>
  /// Each attributed definition is resolved to implementations, and each implementation is recorded
  /// through the generic DiscoveringHostedService so that its IHostedService constraint is applied.
  /// </summary>
  public void DiscoveringHostedServices()
  {
    var allTypes = Context.GetAllowedTypesForSearchingServicesDefinition();

    foreach (var t in allTypes.Where(t => t.GetCustomAttributes(typeof(HostedServiceAttribute), false).Any())) DiscoveringAsHostedService(t);
  }

  private void DiscoveringAsHostedService(Type type)
  {
    // Unlike single services, only generic implementations are collected for each closed
    // definition, and all of them rather than the first.
    if (type.IsGenericType)
    {
      var argumentsCandidates = type.GetGenericArguments().Select(a => a.GetGenericParameterConstraints()).Select(SearchValidArguments).ToArray();
      var combinator          = new TypeCombinator(argumentsCandidates);

      // As for single services, a parameter with no candidate type leaves no combination.
      if (argumentsCandidates.Any(a => !a.Any())) return;

      var arguments = combinator.GetNext();

      while (arguments != null)
      {
        // The definition is closed first, as for single services, so the search matches generic
        // implementations that close to it; a combination that breaks a constraint is skipped.
        var definitionType = type.TryMakeGenericType(arguments);

        if (definitionType != null)
          foreach (var implementationType in SearchGenericImplementations(definitionType, arguments))
            DiscoveringHostedServiceGeneric(implementationType);

        arguments = combinator.GetNext();
      }
    }
    else
    {
      // The first matching concrete non-generic class is taken; further implementations of the
      // same definition are ignored here.
      var implementation = SearchNonGenericImplementation(type);

      if (implementation == null) return;

      DiscoveringHostedServiceGeneric(implementation);
    }
  }

  public void DiscoveringMultiServices(ServiceLifetime defaultLifetime = ServiceLifetime.Transient)
  {
    DiscoveringMultiServices<MultiServiceAttribute>(defaultLifetime);
  }

  public void DiscoveringServices(ServiceLifetime defaultLifetime = ServiceLifetime.Transient)
  {
    DiscoveringServices<ServiceAttribute>(defaultLifetime);
  }

  private void DiscoveringMultiServices<TAttribute>(ServiceLifetime defaultLifetime) where TAttribute : MultiServiceAttribute
  {
    // As for hosted services, only attributes declared directly on the type count.
    foreach (var type in Context.GetAllowedTypesForSearchingServicesDefinition().Where(t => t.GetCustomAttributes(typeof(TAttribute), false).Any()))
    {
      // The attribute's Lifetime wins when set; otherwise the caller's default applies, which is
      // Transient unless given.
      var lifetime = type.GetCustomAttribute<TAttribute>(false).Lifetime ?? defaultLifetime;

      if (type.IsGenericType)
      {
        DiscoveringMultiServiceGenericType(type, lifetime);
        continue;
      }

      // Every concrete non-generic implementation is kept, and an empty result is stored without
      // error. The lifetime dictionary is written once per implementation, so it ends up holding
      // the last one enumerated, while MultiServiceTypes holds them all.
      var implementationsTypes = SearchNonGenericImplementations(type).ToArray();
      _multiServiceTypes[type] = implementationsTypes;

      foreach (var implementationType in implementationsTypes) DiscoveringImplementation(type, lifetime, implementationType, false);
    }
  }

  /// <summary>
  /// A non-generic definition with no implementation makes DiscoveringImplementation throw
  /// ArgumentException, unless the attribute marks it Optional.
  /// </summary>
  private void DiscoveringServices<TAttribute>(ServiceLifetime defaultLifetime) where TAttribute : ServiceAttribute
  {
    foreach (var type in Context.GetAllowedTypesForSearchingServicesDefinition().Where(t => t.GetCustomAttributes(typeof(TAttribute), false).Any()))
    {
      var attribute = type.GetCustomAttribute<TAttribute>(false);
      var lifetime  = attribute.Lifetime ?? defaultLifetime;

      if (type.IsGenericType)
        DiscoveringGenericType(type, lifetime, attribute.Optional);
      else
        DiscoveringImplementation(type, lifetime, SearchNonGenericImplementation(type), attribute.Optional);
    }
  }

  private void DiscoveringGenericType(Type type, ServiceLifetime lifetime, bool optional)
  {
    // Each generic parameter's constraints become its list of candidate arguments; for example,
    // IRepo<T> where T : IEntity gets every allowed non-generic, non-interface type that
    // implements IEntity.
    var argumentsCandidates = type.GetGenericArguments().Select(a => a.GetGenericParameterConstraints()).Select(SearchValidArguments).ToArray();

    if (argumentsCandidates.Any(a => !a.Any())) return;

    var combinator = new TypeCombinator(argumentsCandidates);

    var arguments = combinator.GetNext();

    while (arguments != null)
    {
      var definitionType = type.TryMakeGenericType(arguments);

      if (definitionType == null)
      {
        arguments = combinator.GetNext();
        continue;
      }

      // A closed non-generic class wins over a generic one: for IRepo<Order>, a class OrderRepo :
      // IRepo<Order> is taken before Repo<T> closed to Repo<Order>.
      var implementationType = SearchNonGenericImplementation(definitionType) ?? SearchGenericImplementation(definitionType, arguments);

      // Combinations without an implementation are passed over, so unlike the non-generic path no
      // exception is raised here, whatever Optional says.
      if (implementationType != null)
        DiscoveringImplementation(definitionType, lifetime, implementationType, optional);

      arguments = combinator.GetNext();
    }
  }

  private void DiscoveringHostedServiceGeneric(Type implementation)
  {
    // MakeGenericMethod throws ArgumentException when the implementation is not a class
    // implementing IHostedService; the null check covers only GetMethod finding no method.
    var methodGeneric = typeof(ServiceDiscoverer).GetMethod(nameof(DiscoveringHostedService), BindingFlags.NonPublic | BindingFlags.Instance)?.MakeGenericMethod(implementation);

    if (methodGeneric == null) return;

    _ = methodGeneric.Invoke(this, []);
  }

  /// <summary>
  /// Each closed definition gets its non-generic implementations first, then generic ones closed
  /// with the same arguments, all stored under the closed type.
  /// </summary>
  private void DiscoveringMultiServiceGenericType(Type type, ServiceLifetime lifetime)
  {
    var argumentsCandidates = type.GetGenericArguments().Select(a => a.GetGenericParameterConstraints()).Select(SearchValidArguments).ToArray();
    var combinator          = new TypeCombinator(argumentsCandidates);

    // As for single services, a parameter with no candidate type leaves no combination.
    if (argumentsCandidates.Any(a => !a.Any())) return;

    var arguments = combinator.GetNext();

    while (arguments != null)
    {
      // As on the single-service path, a combination that breaks a constraint can't close and is
      // skipped.
      var definitionType = type.TryMakeGenericType(arguments);

      if (definitionType == null)
      {
        arguments = combinator.GetNext();
        continue;
      }

      var validImplementationsTypes = SearchNonGenericImplementations(definitionType).ToList();
      validImplementationsTypes.AddRange(SearchGenericImplementations(definitionType, arguments));

      _multiServiceTypes[definitionType] = validImplementationsTypes.ToArray();

      foreach (var implementationType in validImplementationsTypes) DiscoveringImplementation(definitionType, lifetime, implementationType, false);

      arguments = combinator.GetNext();
    }
  }

  private Type SearchGenericImplementation(Type genericType, Type[] arguments)
  {
    // Type.IsAssignableFrom returns false for null, so an implementation that can't be closed with
    // these arguments is passed over; a match is returned closed, e.g. Repo<T> becomes
    // Repo<Order>.
    var implementation = Context.GetAllowedTypesForSearchingServicesImplementations().FirstOrDefault(p => p is not null && p.IsGenericType && !p.IsInterface && !p.IsAbstract && genericType.IsAssignableFrom(p.TryMakeGenericType(arguments)));
    return implementation?.MakeGenericType(arguments);
  }

  private IEnumerable<Type> SearchGenericImplementations(Type genericType, Type[] arguments)
  {
    // Uses the same test as SearchGenericImplementation but returns every match, lazily, so the
    // context is enumerated only when the result is.
    return Context.GetAllowedTypesForSearchingServicesImplementations()
                  .Where(p => p is not null && p.IsGenericType && !p.IsInterface && !p.IsAbstract && genericType.IsAssignableFrom(p.TryMakeGenericType(arguments)))
                  .Select(foundType => foundType.MakeGenericType(arguments));
  }

  private Type SearchNonGenericImplementation(Type type)
  {
    // Only concrete, non-generic, non-interface classes assignable to the definition qualify, and
    // the first one the context yields wins.
    return Context.GetAllowedTypesForSearchingServicesImplementations().FirstOrDefault(p => p is not null && !p.IsGenericType && !p.IsInterface && !p.IsAbstract && type.IsAssignableFrom(p));
  }

  private IEnumerable<Type> SearchNonGenericImplementations(Type type)
  {
    return Context.GetAllowedTypesForSearchingServicesImplementations()
                  .Where(p => !p.IsGenericType && p is not null && !p.IsInterface && !p.IsAbstract && type.IsAssignableFrom(p));
  }

  /// <summary>
  /// A parameter with no type constraints accepts every non-generic, non-interface type in the
  /// implementation set, abstract classes included. Class, struct and new() flags are not returned
  /// by GetGenericParameterConstraints and are left to the closing step.
  /// </summary>
  private Type[] SearchValidArguments(Type[] argumentConstraints)
  {
    var validArguments = new List<Type>();

    foreach (var type in Context.GetAllowedTypesForSearchingServicesImplementations())
    {
      // A constraint also counts as met when the type implements an interface whose Name, or whose
      // generic definition's Name, equals the constraint's. Name carries the arity suffix but no
      // namespace, which lets an open constraint such as IHandler<T> match IHandler<Order>.
      if (type is null || type.IsGenericType || type.IsInterface || !Array.TrueForAll(argumentConstraints, t => t.IsAssignableFrom(type) || type.GetInterfaces().Any(i => i.Name == t.Name || i.IsGenericType && i.GetGenericTypeDefinition().Name == t.Name)))
        continue;

      validArguments.Add(type);
    }

    return validArguments.ToArray();
  }

  /// <summary>
  /// A null implementation is dropped when optional and raises ArgumentException otherwise; a
  /// lifetime other than Scoped, Singleton or Transient raises ArgumentOutOfRangeException.
  /// </summary>
  private void DiscoveringImplementation(Type type, ServiceLifetime lifetime, Type implementation, bool optional)
  {
    if (implementation == null)
    {
      if (optional) return;

      throw new ArgumentException($"{type.Name} cannot find or load it's implementation");
    }

    switch (lifetime)
    {
      case ServiceLifetime.Scoped:    FoundScopedServices[type]    = implementation; break;
      case ServiceLifetime.Singleton: FoundSingletonServices[type] = implementation; break;
      case ServiceLifetime.Transient: FoundTransientServices[type] = implementation; break;
      default:                        throw new ArgumentOutOfRangeException(nameof(lifetime), lifetime, null);
    }
  }

  /// <summary>
  /// Reached by reflection from DiscoveringHostedServiceGeneric, which supplies T, so its
  /// constraints check the implementation type.
  /// </summary>
  private void DiscoveringHostedService<T>() where T : class, IHostedService
  {
    _hostedServices.Add(typeof(T));
  }

  /// <summary>
  /// Walks argument tuples like an odometer, with one index per generic parameter and the last one
  /// moving fastest. With candidates [A,B] and [X,Y], the first calls return [A,X] and [A,Y]; then
  /// the last index runs past its end, resets and carries into the first, and [B,X] is returned.
  /// </summary>
  private sealed class TypeCombinator
  {
    private readonly int[] _currentIndexes;

    private Type[][] _elements;

    public TypeCombinator(Type[][] elements)
    {
      // A new array is all zeros, so the walk starts at the first combination.
      _currentIndexes = new int[elements.Length];

      _elements = elements;
    }

    public Type[] GetNext()
    {
      // An index past its end at position zero means every position has rolled over, so null ends
      // the walk. With zero positions the loop doesn't run and null is returned at once.
      for (var i = _currentIndexes.Length - 1; i >= 0; i--)
      {
        if (_currentIndexes[i] >= _elements[i].Length)
        {
          _currentIndexes[i] = 0;

          if (i == 0)
          {
            _elements = [];
            return null;
          }

          _currentIndexes[i - 1]++;
        }
        else
        {
          var args = GetCurrentTypes();

          // Only the last position advances when a tuple is returned; earlier positions move only
          // through carries.
          if (i == _currentIndexes.Length - 1) _currentIndexes[i]++;

          return args;
        }
      }

      _elements = [];
      return null;
    }

    private Type[] GetCurrentTypes()
    {
      // A new array is built on each call, so returned tuples don't share storage with the walk's
      // indexes.
      var result = new Type[_currentIndexes.Length];

      for (var i = 0; i < _currentIndexes.Length; i++) result[i] = _elements[i][_currentIndexes[i]];

      return result;
    }
  }
}
