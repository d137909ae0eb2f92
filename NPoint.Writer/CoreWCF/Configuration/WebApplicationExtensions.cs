/*
 * Adds a UseServiceModel overload for WebApplication. It rejects a null app, passes the service
 * setup to CoreWCF's application-builder extension and returns the same app as an IHost for
 * chaining.
 */
using CoreWCF.Configuration;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Hosting;
using System;

namespace CoreWCF.Configuration
{
    internal static class WebApplicationExtensions
    {
        public static IHost UseServiceModel(this WebApplication app, Action<IServiceBuilder> configureServices)
        {
            if (app is null)
            {
                throw new ArgumentNullException(nameof(app));
            }

            ServiceModelApplicationBuilderExtensions.UseServiceModel(app, configureServices);
            return app;
        }
    }
}
