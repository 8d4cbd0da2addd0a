/*
 * Extends IServiceProvider with a call that resolves every registration of T and drops null
 * results from the sequence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;

namespace Eltavo.Ioc.Extents;

public static class ServiceCollectionExtent
{
  public static IEnumerable<T> GetMultiServiceImplementations<T>(this IServiceProvider serviceProvider)
  {
    return serviceProvider.GetServices<T>().Where(o => o != null);
  }
}
