/*
 * Finds every concrete type in this assembly that implements IService, then creates and
 * initializes each one through the service provider. Each service is then held for lookup by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Common;
using Microsoft.Extensions.Logging;

namespace SelroTia.Services
{
    public class ServiceContainer
    {
        private readonly ILogger _logger;
        private readonly List<IService> _services;

        public ServiceContainer(IServiceProvider serviceProvider, ILoggerFactory loggerFactory)
        {
            _services = new List<IService>();
            _logger = loggerFactory.CreateLogger<ServiceContainer>();
            var types = Assembly.GetExecutingAssembly().GetTypes()
                .Where(t => !t.IsAbstract && t.GetInterfaces().Contains(typeof(IService))).ToArray();

            foreach (var type in types)
                try
                {
                    // If creation or Initialize throws, the error is logged as a warning and the
                    // type is left out, so one failing service does not stop the others from
                    // loading.
                    var service = serviceProvider.CreateInstance(type) as IService;
                    service.Initialize();
                    _services.Add(service);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning($"Unable to load service type {type}\n{ex}");
                }

            _logger.LogDebug($"{_services.Count} services has been loaded");
        }

        /// <summary>
        /// Matches Name exactly. If two services share a name, the first one loaded wins, and an
        /// unknown name returns null.
        /// </summary>
        public IService GetServiceByName(string serviceName)
        {
            return _services.FirstOrDefault(service => service.Name == serviceName);
        }
    }
}
