/*
 * Sets up the ASP.NET Core service's dependency injection container and its HTTP request pipeline.
 * ConfigureServices registers settings bound from configuration, HTTP clients, persistence,
 * catalog, lease handling and background hosted services, mostly as concrete singletons that are
 * then exposed again through their interfaces. Configure builds the middleware order: CORS,
 * development-only Swagger, Serilog request logging, the exception handler, the optional
 * single-page-app files, routing, authentication, and endpoints for controllers, the SignalR hub
 * and a health report that always returns 200. AddServices and the CreateServiceCollection
 * overloads reuse ConfigureServices outside a web host and add a do-nothing host lifetime.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using JALTENIA.UpdateClient.Service.Catalog;
using JALTENIA.UpdateClient.Service.Configuration;
using JALTENIA.UpdateClient.Service.ExternalTelemetry;
using JALTENIA.UpdateClient.Service.Http;
using JALTENIA.UpdateClient.Service.Http.Clients;
using JALTENIA.UpdateClient.Service.Ipc;
using JALTENIA.UpdateClient.Service.Leases;
using JALTENIA.UpdateClient.Service.Leases.Handlers;
using JALTENIA.UpdateClient.Service.Persistency;
using JALTENIA.UpdateClient.Service.Services;
using JALTENIA.UpdateClient.Service.Utilities;
using JALTENIA.UpdateClient.Service.Wizard;
using Klukule.IO;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Diagnostics.HealthChecks;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Microsoft.OpenApi.Models;
using Serilog;
using Serilog.AspNetCore;
using Serilog.Events;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace JALTENIA.UpdateClient.Service;
    
/// <summary>
/// Keeps the configuration handed in by the host, and ConfigureServices reads the "UpdateClient"
/// section from it.
/// </summary>
class Startup
{
    public Startup(IConfiguration configuration)
    {
        Configuration = configuration;
    }

    public IConfiguration Configuration { get; }

    public void ConfigureServices(IServiceCollection services)
    {
        #region Services

        services.AddSingleton<MemoryMappedFileCache>();

        // Binds the "UpdateClient" section through the options system, so anything injecting
        // IOptions<ClientSettings> gets these values.
        services.Configure<ClientSettings>(Configuration.GetSection("UpdateClient"));
        services.Configure<FormOptions>(options =>
        {
            // Raises the form value count limit far above the ASP.NET Core default of 1024, so
            // forms with very many fields are not rejected.
            options.ValueCountLimit = 100000;
        });

        services.AddCors(options =>
        {
            // AllowCredentials cannot be combined with AllowAnyOrigin, so origins are checked one
            // by one with IsLocalOrigin and only loopback origins are accepted.
            options.AddPolicy("CorsPolicy",
                builder => builder.SetIsOriginAllowed(IsLocalOrigin).AllowAnyMethod().AllowAnyHeader().AllowCredentials());
        });

        // ClientInfo is built before the container exists, so a second ClientSettings is bound by
        // hand here; it is a separate object from the one IOptions<ClientSettings> returns later.
        var settingsRaw = new ClientSettings();
        Configuration.GetSection("UpdateClient").Bind(settingsRaw);
        
        var settings = Options.Create(settingsRaw);
        var clientInfo = new ClientInfo(Configuration, settings);

        // Registers the already-built instance, so every consumer receives this same ClientInfo.
        services.AddSingleton(clientInfo);
        
        services.AddSignalR();
        
        services.AddSingleton<IJalteniaHttpMessageHandler, JalteniaHttpMessageHandler>();
        services.AddSingleton<IClock, Clock>();
        services.AddSingleton<UacHttpClient>();
        // Forwarding registration: the interface resolves the concrete singleton, so both types
        // share one instance. Mapping the interface to its own implementation type instead would
        // create a second instance with separate state.
        services.AddSingleton<IUacHttpClient>(sp => sp.GetRequiredService<UacHttpClient>());
        services.AddSingleton<GusHttpClient>();
        services.AddSingleton<IGusHttpClient>(sp => sp.GetRequiredService<GusHttpClient>());
        // GusHttpClient fills three roles (itself, IGusHttpClient and IDeviceTelemetryService),
        // and all three resolve to the same object.
        services.AddSingleton<IDeviceTelemetryService>(sp => sp.GetRequiredService<GusHttpClient>());
        services.AddSingleton<GusStorageHttpClient>();
        services.AddSingleton<IGusStorageHttpClient>(sp => sp.GetRequiredService<GusStorageHttpClient>());
        services.AddSingleton<PersistencyDbProvider>();
        services.AddSingleton<IPersistencyDbProvider>(sp => sp.GetRequiredService<PersistencyDbProvider>());
        services.AddSingleton<ServerPollerService>();
        // The hosted service is resolved through the factory, so the background service and the
        // classes that inject ServerPollerService share one instance.
        services.AddHostedService(sp => sp.GetRequiredService<ServerPollerService>());

        services.AddSingleton<CatalogProvider>();
        services.AddSingleton<ICatalogProvider>(sp => sp.GetRequiredService<CatalogProvider>());
        
        services.AddSingleton<ConfigurationService>();
        services.AddSingleton<IConfigurationService>(sp => sp.GetRequiredService<ConfigurationService>());

        services.AddSingleton<WizardGeneratorService>();
        services.AddSingleton<IWizardGeneratorService>(sp => sp.GetRequiredService<WizardGeneratorService>());

        services.AddSingleton<LeaseLoggerFactory>();
        services.AddSingleton<ILeaseLoggerFactory>(sp => sp.GetRequiredService<LeaseLoggerFactory>());
        // LeaseLoggerFactory is registered as a hosted service before LeaseManager, and the host
        // starts hosted services in registration order.
        services.AddHostedService(sp => sp.GetRequiredService<LeaseLoggerFactory>());
        
        services.AddSingleton<LeaseManager>();
        services.AddSingleton<ILeaseManager>(sp => sp.GetRequiredService<LeaseManager>());
        services.AddHostedService(sp => sp.GetRequiredService<LeaseManager>());

        services.AddSingleton<LeaseStatusService>();
        services.AddSingleton<ILeaseStatusService>(sp => sp.GetRequiredService<LeaseStatusService>());
        
        services.AddSingleton<PromptService>();
        services.AddSingleton<IPromptService>(sp => sp.GetRequiredService<PromptService>());
            
        services.AddSingleton<AutoUpdateService>();
        services.AddHostedService(sp => sp.GetRequiredService<AutoUpdateService>());

        services.AddSingleton<AuthenticationService>();
        services.AddSingleton<IAuthenticationService>(sp => sp.GetRequiredService<AuthenticationService>());
        services.AddHostedService(sp => sp.GetRequiredService<AuthenticationService>());

        services.AddSingleton<IExternalTelemetryService, ExternalTelemetryService>();
        
        // All handlers share the LeaseHandler service type. Resolving IEnumerable<LeaseHandler>
        // yields all twelve in this order, while resolving a single LeaseHandler gives only the
        // last one, SelfUpdateHandler.
        services.AddSingleton<LeaseHandler, EchoHandler>();
        services.AddSingleton<LeaseHandler, InstallationHandler>();
        services.AddSingleton<LeaseHandler, LaunchHandler>();
        services.AddSingleton<LeaseHandler, OpenInstallationFolderHandler>();
        services.AddSingleton<LeaseHandler, UpdateHandler>();
        services.AddSingleton<LeaseHandler, UninstallHandler>();
        services.AddSingleton<LeaseHandler, RepairHandler>();
        services.AddSingleton<LeaseHandler, ChangelogHandler>();
        services.AddSingleton<LeaseHandler, CheckUpdatesHandler>();
        services.AddSingleton<LeaseHandler, ForgetHandler>();
        services.AddSingleton<LeaseHandler, AdoptHandler>();
        services.AddSingleton<LeaseHandler, SelfUpdateHandler>();
        // Registered only as its concrete type, with no interface forwarding.
        services.AddSingleton<VirtualFileSystemService>();
        
        services.AddMvc().AddJsonOptions((options) =>
        {
            // MVC uses the shared serializer settings from JsonUtils for request and response
            // bodies.
            JsonUtils.ConfigureJsonSerializer(options.JsonSerializerOptions);
        });
        services.AddControllersWithViews().AddRazorRuntimeCompilation();
        services.AddControllers(options =>
        {
            // Adds the raw formatter after the built-in ones and maps the format name "raw" to
            // application/octet-stream.
            options.OutputFormatters.Add(new RawOutputFormatter(NullLogger.Instance));
            options.FormatterMappings.SetMediaTypeMappingForFormat("raw", "application/octet-stream");
        }).ConfigureApiBehaviorOptions((options =>
        {
            // Replaces the default validation problem response with a 400 that carries the
            // ModelState dictionary, and limits its content type to application/json.
            options.InvalidModelStateResponseFactory = (context) =>
            {
                var result = new BadRequestObjectResult(context.ModelState);
                result.ContentTypes.Add("application/json");
                return result;
            };
        }));

        services.AddSwaggerGen((config) =>
        {
            config.SchemaGeneratorOptions.SchemaFilters.Add(new SwaggerSchemaFilter());
            
            config.SwaggerDoc("v1", new OpenApiInfo() { Title = "JALTENIA Update Utility Service API", Version = "v1" });

            // The XML documentation file is expected next to the assembly and named after it. When
            // it is absent, Swagger runs without descriptions. Controller-level comments are left
            // out.
            var filePath = Path.Combine(AppContext.BaseDirectory, Assembly.GetExecutingAssembly().GetName().Name + ".xml");
            if (File.Exists(filePath))
            {
                config.IncludeXmlComments(filePath, includeControllerXmlComments: false);
            }
        });

        // The SPA files are registered only when a FrontendApp folder exists under
        // ClientApp.AppDir. Configure repeats the same check, so registration and middleware stay
        // in step.
        var wwwRoot = DirectoryReference.Combine(ClientApp.AppDir, "FrontendApp");
        if (DirectoryReference.Exists(wwwRoot))
        {
            services.AddSpaStaticFiles(config =>
            {
                config.RootPath = "FrontendApp";
            });
        }

        OnAddHealthChecks(services);
        #endregion
    }
    

    private static void OnAddHealthChecks(IServiceCollection services)
    {
        // "self" always reports healthy and is tagged "self". The other three checks use the HTTP
        // client types as IHealthCheck implementations and are resolved from the container, where
        // they are registered as singletons.
        services.AddHealthChecks().AddCheck("self", () => HealthCheckResult.Healthy(),  new[] { "self" })
            .AddCheck<UacHttpClient>("uac")
            .AddCheck<GusHttpClient>("gus")
            .AddCheck<GusStorageHttpClient>("gus-storage");
    }


    /// <summary>
    /// The order of middleware here is the order in which each request passes through them.
    /// </summary>
    public static void Configure(IApplicationBuilder app, IWebHostEnvironment env, IHostApplicationLifetime lifetime,
        IOptions<ClientSettings> settings)
    {
        // CORS comes first, so CORS headers and preflight handling are applied to every later
        // middleware and endpoint.
        app.UseCors("CorsPolicy");

        if (env.IsDevelopment())
        {
            app.UseSwagger();
        }

        // Swagger JSON requests are answered before this point, so they are never logged.
        // Everything registered after it is logged at the level GetRequestLoggingLevel picks.
        app.UseSerilogRequestLogging(options =>
        {
            options.GetLevel = GetRequestLoggingLevel;
            options.EnrichDiagnosticContext = (diagnosticContext, httpContext) =>
            {
                // RemoteIpAddress can be null, so RemoteIP may be logged as null.
                diagnosticContext.Set("RemoteIP", httpContext?.Connection?.RemoteIpAddress);
            };
        });
        
        if (env.IsDevelopment())
        {
            app.UseSwaggerUI(c =>
            {
                c.SwaggerEndpoint("/swagger/v1/swagger.json", "JALTENIA Update Utility API");
                c.RoutePrefix = "swagger";
                    
            });
        }
        
        // Failures in later middleware are re-run at /api/v1/exception. CORS, Swagger and request
        // logging sit outside this handler.
        app.UseExceptionHandler("/api/v1/exception");

        var wwwRoot = DirectoryReference.Combine(ClientApp.AppDir, "FrontendApp");
        if (DirectoryReference.Exists(wwwRoot)) // Serve React
        {
            // UseDefaultFiles only rewrites a folder path to its default file, so it has to come
            // before UseStaticFiles.
            app.UseDefaultFiles();
            app.UseStaticFiles();
            // SPA static files are served only for paths outside /api.
            app.UseWhen(IsSpaRequest, builder => builder.UseSpaStaticFiles());
        }

        // Authentication and authorization sit between UseRouting and UseEndpoints, so they can
        // see which endpoint was selected.
        app.UseRouting();

        app.UseAuthentication();
        app.UseAuthorization();

        app.UseEndpoints(endpoints =>
        {
            endpoints.MapControllers();
            // Path at which clients connect to the SignalR IPC hub.
            endpoints.MapHub<IpcHub>("/hubs/v1/ipc");

            var options = new HealthCheckOptions
            {
                AllowCachingResponses = true,
                ResponseWriter = async (context, report) =>
                {
                    // Builds the JSON body. With four checks where only "gus" is unhealthy, Count
                    // is 4, TotalFailures 1, TotalDegradations 0, and Status is "Unhealthy", the
                    // worst entry status.
                    var result = JsonSerializer.Serialize(
                        new
                        {
                            Count = report.Entries.Count,
                            TotalFailures = report.Entries.Count(x => x.Value.Status == HealthStatus.Unhealthy),
                            TotalDegradations = report.Entries.Count(x => x.Value.Status == HealthStatus.Degraded),
                            
                            Status = report.Status.ToString(),
                            report.TotalDuration,
                            Results = report.Entries.Select(e => new
                            {
                                Name = e.Key,
                                e.Value.Description,
                                e.Value.Duration,
                                Status = e.Value.Status.ToString()
                            })
                        }, JalteniaHttpClient.JsonSerializerOptions);
                    context.Response.ContentType = "application/json";
                    await context.Response.WriteAsync(result);
                }
            };
            // Always return ok to not cause client app to restart
            options.ResultStatusCodes[HealthStatus.Unhealthy] = StatusCodes.Status200OK;
            options.ResultStatusCodes[HealthStatus.Degraded] = StatusCodes.Status200OK;
            options.ResultStatusCodes[HealthStatus.Healthy] = StatusCodes.Status200OK;
                    
            // No predicate is set, so the liveness endpoint runs all four registered checks on
            // every request.
            endpoints.MapHealthChecks("/health/live", options);
        });

        if (DirectoryReference.Exists(wwwRoot)) // Serve React
        {
            // Runs after endpoint routing, so requests outside /api that no controller, hub or
            // health route handled fall through to UseSpa and receive the React app.
            app.MapWhen(IsSpaRequest, builder => builder.UseSpa(spa =>
            {
                spa.Options.SourcePath = "FrontendApp";
            }));
        }
    }
    
    private static bool IsLocalOrigin(string origin)
    {
        return Uri.TryCreate(origin, UriKind.Absolute, out var uri) && uri.IsLoopback;
    }

    private static bool IsSpaRequest(HttpContext context)
    {
        // Matches whole segments without regard to case, so "/API/v1/x" is an API request while
        // "/apix" and "/health/live" count as SPA requests.
        return !context.Request.Path.StartsWithSegments("/api", StringComparison.OrdinalIgnoreCase);
    }
    
    /// <summary>
    /// Check order matters. "/health/live" and "/api/v1/..." log at Debug, "/hubs/v1/ipc" and
    /// static paths log at Verbose through IsSpaRequest, and other "/api" paths such as "/api/v2"
    /// fall through to Information.
    /// </summary>
    private static LogEventLevel GetRequestLoggingLevel(HttpContext context, double elapsedMs, Exception ex)
    {
        if (context.Request != null 
            && context.Request.Path.HasValue)
        {
            var path = (string)context.Request.Path;
            if (path.StartsWith("/health", StringComparison.OrdinalIgnoreCase)) // Disable health checks logging
            {
                return LogEventLevel.Debug;
            }
            
            if (path.StartsWith("/api/v1", StringComparison.OrdinalIgnoreCase)) // Reduce info logs
            {
                return LogEventLevel.Debug;
            }

            if (IsSpaRequest(context)) // Don't log static files
            {
                return LogEventLevel.Verbose;
            }
        }
        
        return LogEventLevel.Information; // Everything else
    }


    /// <summary>
    /// Adds services to services collection.
    /// </summary>
    /// <param name="serviceCollection"></param>
    /// <param name="configuration"></param>
    public static void AddServices(IServiceCollection serviceCollection, IConfiguration configuration)
    {
        // Uses a throwaway Startup so the same registrations work without a web host.
        var startup = new Startup(configuration);
        startup.ConfigureServices(serviceCollection);
        // Without a web host, nothing else supplies IHostApplicationLifetime, so the do-nothing
        // implementation below is used.
        serviceCollection.AddSingleton<IHostApplicationLifetime, HostApplicationLifetime>();
    }
    
    /// <summary>
    /// Creates the default IServiceCollection
    /// </summary>
    /// <param name="configuration"></param>
    /// <returns></returns>
    public static ServiceCollection CreateServiceCollection(IConfiguration configuration)
    {
        var serviceCollection = new ServiceCollection();
        AddServices(serviceCollection, configuration);
        return serviceCollection;
    }

    /// <summary>
    /// Creates the default IServiceCollection
    /// </summary>
    /// <param name="configuration"></param>
    /// <param name="loggerProvider"></param>
    /// <returns></returns>
    public static ServiceCollection CreateServiceCollection(IConfiguration configuration,
        ILoggerProvider loggerProvider)
    {
        var serviceCollection = new ServiceCollection();
        // Unlike the overload above, this one also registers the configuration and logger provider
        // before the shared registrations.
        serviceCollection.AddSingleton(configuration);
        serviceCollection.AddSingleton(loggerProvider);
        AddServices(serviceCollection, configuration);
        return serviceCollection;
    }

    private class SwaggerSchemaFilter : ISchemaFilter
    {
        public void Apply(OpenApiSchema schema, SchemaFilterContext context)
        {
            // Utf8String is shown in the API schema as a plain string, with its object properties
            // removed.
            if (context.Type == typeof(Utf8String))
            {
                schema.Type = "string";
                schema.Properties.Clear();
            }
        }
    }

    #region HostApplicationLifetime

    /// <summary>
    /// Every token is CancellationToken.None and StopApplication does nothing, so code waiting on
    /// these tokens is never signalled.
    /// </summary>
    private class HostApplicationLifetime : IHostApplicationLifetime
    {
        public CancellationToken ApplicationStarted => CancellationToken.None;
        public CancellationToken ApplicationStopped => CancellationToken.None;
        
        public CancellationToken ApplicationStopping => CancellationToken.None;
        public void StopApplication()
        {

        }
    }
    #endregion
}
