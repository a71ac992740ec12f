/*
 * Builds an object from the first public constructor, filling each parameter from the service
 * provider.
 */
using System.Reflection;

namespace Comunes.Servicio.Extensions;

public static class ServiceProviderExtensions
{
    public static TResult? CreateInstance<TResult>(this IServiceProvider provider) where TResult :  class
    {
        var constructorInfo = typeof(TResult).GetConstructors()[0];
        if (constructorInfo != null)
        {
            // GetService yields null for unregistered types, so those arguments are passed as
            // null.
            var parameters = constructorInfo.GetParameters().Select(o => o.ParameterType).Select(o => provider.GetService(o)).ToArray();
            return Activator.CreateInstance(typeof(TResult), parameters) as TResult;
        }
        return null; 
    }
}
