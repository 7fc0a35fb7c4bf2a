/*
 * Builds and runs the generic host for the agent. Three settings sections from configuration are
 * bound to options classes. HTTP-using services are registered as typed clients, and the other
 * services are registered as singletons or transients. Worker is added as the hosted service that
 * drives every cycle.
 */
using ObtaLix.Config;
using ObtaLix.Services;

namespace ObtaLix;

public class Program
{
    public static void Main(string[] args)
    {
        CreateBuilder(args).Build().Run();
    }

    /// <summary>
    /// Monta o host do agente: configurações de appsettings.json e todos os serviços
    /// </summary>
    public static HostApplicationBuilder CreateBuilder(string[] args)
    {
        // ContentRootPath is set to the executable's folder, so appsettings.json is found there
        // even when the process starts with a different working directory.
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory
        });

        builder.Services.Configure<ApiSettings>(builder.Configuration.GetSection("ApiSettings"));
        builder.Services.Configure<AgentSettings>(builder.Configuration.GetSection("AgentSettings"));
        builder.Services.Configure<UpdateSettings>(builder.Configuration.GetSection("UpdateSettings"));

        // Um único AuthenticationService guarda o token para todos os serviços
        builder.Services.AddHttpClient<AuthenticationService>();
        // The factory resolves the typed client once and caches it as the singleton, so all
        // IAuthenticationService consumers share one token. Resolving AuthenticationService
        // directly yields a new transient instance instead.
        builder.Services.AddSingleton<IAuthenticationService>(sp => sp.GetRequiredService<AuthenticationService>());
        builder.Services.AddHttpClient<ICheckInService, CheckInService>();
        builder.Services.AddHttpClient<IIngestService, IngestService>();
        builder.Services.AddHttpClient<ILoggingService, LoggingService>();
        builder.Services.AddHttpClient<IUpdateService, UpdateService>();

        builder.Services.AddSingleton<ICompressionService, CompressionService>();
        builder.Services.AddSingleton<IDatabaseConnectionFactory, DatabaseConnectionFactory>();
        builder.Services.AddSingleton<ILocalQueueService, LocalQueueService>();
        builder.Services.AddSingleton<IRetryService, RetryService>();
        // Hosted services are singletons, so each transient here that is injected into Worker is
        // created once and lives as long as Worker.
        builder.Services.AddTransient<IQueryExecutionService, QueryExecutionService>();
        builder.Services.AddTransient<ITaskProcessingService, TaskProcessingService>();
        builder.Services.AddTransient<IUpdateOrchestrationService, UpdateOrchestrationService>();

        builder.Services.AddHostedService<Worker>();

        return builder;
    }
}
