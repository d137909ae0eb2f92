/*
 * Stand-in for CoreWCF (CoreWCF.Primitives and CoreWCF.NetNamedPipe), which is not served here: the
 * members the NPoint Manager, Reader and Writer hosts call. When the web host starts, every
 * endpoint listens on the local pipe named after its net.pipe address (see PipeWire.cs for the
 * wire format), and each call runs the contract operation on the service instance the host's DI
 * resolves and sends back the result; a one-way operation is answered with nothing. Stopping the
 * host stops listening.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using CoreWCF.Channels;
using CoreWCF.Configuration;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using NetNamedPipe;

namespace CoreWCF.Channels
{
    public abstract class Binding
    {
        public TimeSpan OpenTimeout { get; set; } = TimeSpan.FromMinutes(1);
        public TimeSpan CloseTimeout { get; set; } = TimeSpan.FromMinutes(1);
        public TimeSpan SendTimeout { get; set; } = TimeSpan.FromMinutes(1);
        public TimeSpan ReceiveTimeout { get; set; } = TimeSpan.FromMinutes(10);
    }
}

namespace CoreWCF
{
    /// <summary>
    /// This stub binding carries only the timeouts it inherits, while CoreWCF's NetNamedPipeBinding
    /// also has settings such as Security and MaxReceivedMessageSize, which the stub neither offers
    /// nor enforces.
    /// </summary>
    public class NetNamedPipeBinding : Binding
    {
    }
}

namespace CoreWCF.Configuration
{
    public interface IServiceBuilder
    {
        IServiceBuilder AddService<TService>() where TService : class;

        IServiceBuilder AddServiceEndpoint<TService, TContract>(Binding binding, string address);
    }

    public class NetNamedPipeOptions
    {
        internal List<Uri> BaseAddresses { get; } = new List<Uri>();

        public void Listen(Uri uri)
        {
            BaseAddresses.Add(uri);
        }
    }

    public static class NetNamedPipeWebHostBuilderExtensions
    {
        public static IWebHostBuilder UseNetNamedPipe(this IWebHostBuilder builder, Action<NetNamedPipeOptions> configure)
        {
            NetNamedPipeOptions options = new NetNamedPipeOptions();
            configure(options);
            return builder.ConfigureServices(services => services.AddSingleton(options));
        }
    }

    public static class ServiceModelServiceCollectionExtensions
    {
        public static IServiceCollection AddServiceModelServices(this IServiceCollection services)
        {
            services.AddSingleton<PipeServiceHost>();
            services.AddHostedService(provider => provider.GetRequiredService<PipeServiceHost>());
            return services;
        }
    }

    public static class ServiceModelApplicationBuilderExtensions
    {
        public static IApplicationBuilder UseServiceModel(this IApplicationBuilder app, Action<IServiceBuilder> configureServices)
        {
            configureServices(app.ApplicationServices.GetRequiredService<PipeServiceHost>());
            return app;
        }
    }

    /// <summary>Holds the endpoints UseServiceModel adds and serves them while the host runs.</summary>
    internal sealed class PipeServiceHost : IServiceBuilder, IHostedService
    {
        private readonly IServiceProvider _services;
        private readonly NetNamedPipeOptions _options;
        private readonly List<(Type Service, Type Contract, Binding Binding, string Address)> _endpoints = new();
        private readonly List<Task> _listeners = new();
        private CancellationTokenSource _stop;

        public PipeServiceHost(IServiceProvider services)
        {
            _services = services;
            _options = services.GetService<NetNamedPipeOptions>() ?? new NetNamedPipeOptions();
        }

        public IServiceBuilder AddService<TService>() where TService : class
        {
            // AddService records nothing in this stub, so AddServiceEndpoint works without it. In
            // CoreWCF, AddService registers the service type that endpoints are then added to.
            return this;
        }

        public IServiceBuilder AddServiceEndpoint<TService, TContract>(Binding binding, string address)
        {
            _endpoints.Add((typeof(TService), typeof(TContract), binding, address));
            return this;
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            _stop = new CancellationTokenSource();
            foreach (var endpoint in _endpoints)
            {
                object instance = ActivatorUtilities.GetServiceOrCreateInstance(_services, endpoint.Service);
                foreach (Uri baseAddress in _options.BaseAddresses)
                {
                    Uri address = string.IsNullOrEmpty(endpoint.Address) ? baseAddress : new Uri(baseAddress, endpoint.Address);
                    string pipeName = PipeWire.PipeName(address);
                    NamedPipeServerStream first = NewPipe(pipeName);
                    _listeners.Add(Task.Run(() => Listen(first, pipeName, endpoint.Contract, endpoint.Binding, instance, _stop.Token)));
                }
            }
            return Task.CompletedTask;
        }

        public async Task StopAsync(CancellationToken cancellationToken)
        {
            _stop?.Cancel();
            await Task.WhenAll(_listeners);
            _listeners.Clear();
        }

        private static NamedPipeServerStream NewPipe(string pipeName)
        {
            return new NamedPipeServerStream(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                                             PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        }

        /// <summary>The first pipe is made in StartAsync, so a failure to listen fails the host's start.</summary>
        private static async Task Listen(NamedPipeServerStream pipe, string pipeName, Type contract, Binding binding, object instance, CancellationToken stop)
        {
            while (true)
            {
                try
                {
                    await pipe.WaitForConnectionAsync(stop);
                }
                catch (OperationCanceledException)
                {
                    pipe.Dispose();
                    return;
                }
                NamedPipeServerStream connected = pipe;
                _ = Task.Run(() => Serve(connected, contract, binding, instance));
                pipe = NewPipe(pipeName);
            }
        }

        private static void Serve(NamedPipeServerStream pipe, Type contract, Binding binding, object instance)
        {
            using (pipe)
            {
                try
                {
                    string operation = null;
                    string[] arguments = null;
                    PipeWire.Within(binding.ReceiveTimeout, pipe, "Receiving the request", () => arguments = PipeWire.ReadRequest(pipe, out operation));

                    // The operation is found by method name alone, on the contract and the
                    // interfaces it extends, whether or not the method carries
                    // [OperationContract]. CoreWCF dispatches only [OperationContract] operations,
                    // matched by their action.
                    MethodInfo method = new[] { contract }.Concat(contract.GetInterfaces()).Select(c => c.GetMethod(operation)).FirstOrDefault(m => m != null);
                    if (method == null)
                    {
                        PipeWire.Within(binding.SendTimeout, pipe, "Sending the reply", () => PipeWire.WriteReply(pipe, false, $"The contract {contract.Name} has no operation {operation}."));
                        return;
                    }

                    ParameterInfo[] parameters = method.GetParameters();
                    object[] values = parameters.Select((p, i) => PipeWire.FromText(i < arguments.Length ? arguments[i] : null, p.ParameterType)).ToArray();

                    if (IsOneWay(method))
                    {
                        pipe.Dispose();
                        method.Invoke(instance, values);
                        return;
                    }

                    bool success = true;
                    string result;
                    try
                    {
                        result = PipeWire.ToText(method.Invoke(instance, values));
                    }
                    catch (TargetInvocationException e)
                    {
                        success = false;
                        // Any exception's own message goes back to the caller here. Unless
                        // IncludeExceptionDetailInFaults is set, CoreWCF passes on only
                        // FaultException messages and replaces other exceptions with a generic
                        // fault.
                        result = e.InnerException.Message;
                    }
                    PipeWire.Within(binding.SendTimeout, pipe, "Sending the reply", () => PipeWire.WriteReply(pipe, success, result));
                }
                catch (Exception)
                {
                    // A broken or timed-out connection ends this call only; the listener goes on.
                }
            }
        }

        /// <summary>Reads IsOneWay of the operation's [OperationContract], whichever assembly defines it.</summary>
        private static bool IsOneWay(MethodInfo method)
        {
            object attribute = method.GetCustomAttributes(true).FirstOrDefault(a => a.GetType().Name == "OperationContractAttribute");
            return attribute != null && (bool)attribute.GetType().GetProperty("IsOneWay").GetValue(attribute);
        }
    }
}
