/*
 * Lets a WebApplication register CoreWCF services and hands back the same app as IHost for
 * chaining, throwing ArgumentNullException when the app is null.
 */
using System;
using CoreWCF.Configuration;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Hosting;

namespace CoreWCF.Configuration;

internal static class WebApplicationExtensions
{
    public static IHost UseServiceModel(this WebApplication app, Action<IServiceBuilder> configureServices)
    {
        if (app == null)
        {
            throw new ArgumentNullException(nameof(app));
        }

        ServiceModelApplicationBuilderExtensions.UseServiceModel(app, configureServices);
        return app;
    }
}
