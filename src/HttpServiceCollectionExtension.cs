/*
 * Registers IHttpService as a singleton HttpService over a singleton HttpClient, so header and
 * address changes made through it persist for every consumer.
 */
using System;
using System.Net.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace Privivan.Common
{
    public static class HttpServiceCollectionExtension
    {
        public static IServiceCollection AddHttpService(this IServiceCollection services)
        {
            services.AddSingleton<HttpClient>();
            services.AddSingleton<IHttpService, HttpService>();
            return services;
        }

        public static IServiceCollection AddHttpService(this IServiceCollection services,
            Action<HttpServiceOptions> options)
        {
            if (options is null) throw new ArgumentNullException(nameof(options));

            // Exposing the configured value as HttpServiceOptions lets DI choose HttpService's
            // two-argument constructor, which applies those options; the first overload can
            // satisfy only the HttpClient constructor.
            services.AddSingleton(s => s.GetRequiredService<IOptions<HttpServiceOptions>>().Value);
            services.AddSingleton<HttpClient>();
            services.AddSingleton<IHttpService, HttpService>();
            services.ConfigureOptions<ConfigureHttpServiceOptions>();
            services.Configure(options);
            return services;
        }
    }
}
