/*
 * Adds a UseServiceModel overload for WebApplication that forwards to the application-builder
 * extension and returns the app as IHost.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Hosting;

namespace CoreWCF.Configuration
{
    internal static class WebApplicationExtensions
    {
        public static IHost UseServiceModel(this WebApplication app, System.Action<IServiceBuilder> configureServices)
        {
            // A null app is rejected before the call is forwarded.
            if (app is null) throw new System.ArgumentNullException(nameof(app));
            ServiceModelApplicationBuilderExtensions.UseServiceModel(app, configureServices);
            return app;
        }
    }
}
