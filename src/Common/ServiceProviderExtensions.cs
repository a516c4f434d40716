/*
 * Builds an object by taking the first public constructor of the requested type and filling each
 * of its parameters with whatever the service provider returns for that type; the generic and
 * Type-based versions follow the same steps.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Common
{
    public static class ServiceProviderExtensions
    {
        public static TResult CreateInstance<TResult>(this IServiceProvider provider) where TResult : class 
        {
            var ctor = typeof(TResult).GetConstructors()[0];
            if (ctor != null)
            {
                // Arguments keep the constructor's parameter order; a type the provider cannot
                // supply is passed as null rather than failing here.
                var parameters = ctor.GetParameters().Select(o => o.ParameterType).Select(o => provider.GetService(o)).ToArray();
                return Activator.CreateInstance(typeof(TResult), parameters) as TResult;
            }
            
            return null;
        }

        public static object CreateInstance(this IServiceProvider provider, Type resultType)
        {
            var ctor = resultType.GetConstructors()[0];
            if (ctor != null)
            {
                var parameters = ctor.GetParameters().Select(o => o.ParameterType).Select(o => provider.GetService(o)).ToArray();
                return Activator.CreateInstance(resultType, parameters);
            }
            
            return null;
        }
    }
}
