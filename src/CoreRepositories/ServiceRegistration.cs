/*
 * Wires this library into a dependency-injection container in one call. It binds each settings
 * class to the configuration section of the same name, sets the anamnesis client's static base
 * URL, and registers the database context, a shared Redis connection and the HTTP context
 * accessor. It then registers every service, most of them as typed HTTP clients. The caller passes
 * an IServiceCollection and IConfiguration and gets the same collection back for chaining.
 */
using CoreEntities.DBContext;
using CoreEntities.DTO;
using CoreRepositories.Interfacases;
using CoreRepositories.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using StackExchange.Redis;

namespace CoreRepositories
{
    public static class ServiceRegistration
    {
        /// <summary>
        /// Registers the settings, the hospital database, Redis and every service of this library.
        /// The database is SQL Server from connection string "DBTaltenex" unless
        /// <paramref name="database"/> configures another provider. Hangfire's storage is the caller's.
        /// </summary>
        public static IServiceCollection AddCoreRepositories(this IServiceCollection services, IConfiguration configuration, Action<DbContextOptionsBuilder> database = null)
        {
            // Each Configure call binds the section whose key equals the type's name, so the
            // configuration must use "SatuSehatSettings" and not a shortened key; a missing
            // section gives default-valued options, not an error.
            services.Configure<SatuSehatSettings>(configuration.GetSection(nameof(SatuSehatSettings)));
            services.Configure<SatuSehatSettingUISettings>(configuration.GetSection(nameof(SatuSehatSettingUISettings)));
            services.Configure<ProjectSettings>(configuration.GetSection(nameof(ProjectSettings)));
            services.Configure<EklaimSetting>(configuration.GetSection(nameof(EklaimSetting)));
            services.Configure<BpjsBridgeSettings>(configuration.GetSection(nameof(BpjsBridgeSettings)));
            services.Configure<SertisignSettings>(configuration.GetSection(nameof(SertisignSettings)));
            services.Configure<PiwapiSetting>(configuration.GetSection(nameof(PiwapiSetting)));
            services.Configure<AdmedikaBridgeSettings>(configuration.GetSection(nameof(AdmedikaBridgeSettings)));
            services.Configure<KemenkesSetting>(configuration.GetSection(nameof(KemenkesSetting)));
            // BaseUrl is static, so this one assignment serves every AnamnesisHttpClient in the
            // process; it must run before any resume is fetched, and a later registration with
            // another configuration overwrites it for all callers.
            CoreRepositories.Repositories.AnamnesisHttpClient.BaseUrl = configuration["UrlSetting:Anamnesis"];

            // When the caller passes a database action it replaces the SQL Server default
            // entirely, so a test can plug in another provider without a "DBTaltenex" connection
            // string.
            services.AddDbContext<DBTaltenexContext>(database ?? (options => options.UseSqlServer(configuration.GetConnectionString("DBTaltenex"))));
            // The factory runs only when IConnectionMultiplexer is first resolved, so a bad Redis
            // connection string fails on first use rather than here; after that the single
            // multiplexer is shared by all scopes.
            services.AddSingleton<IConnectionMultiplexer>(_ => ConnectionMultiplexer.Connect(configuration.GetConnectionString("Redis")));
            services.AddHttpContextAccessor();

            // AddHttpClient registers each service as a typed client: transient, and built with an
            // HttpClient from the factory, so the services do not own their handlers.
            services.AddHttpClient<IAccountService, AccountService>();
            services.AddHttpClient<ICoreService, CoreService>();
            services.AddHttpClient<IEklaimService, EklaimService>();
            // The Redis cache service is scoped, unlike the typed clients around it, and receives
            // the singleton multiplexer registered above.
            services.AddScoped<ICacheRedisService, CacheRedisService>();
            services.AddHttpClient<IBpjsBridgeService, BpjsBridgeService>();
            services.AddHttpClient<ISertisignService, SertisignService>();
            services.AddHttpClient<IPiwapiService, PiwapiService>();
            services.AddHttpClient<IAdmedikaBridgeService, AdmedikaBridgeService>();
            services.AddHttpClient<IClinicService, ClinicService>();
            services.AddHttpClient<IReportClinicService, ReportClinicService>();
            services.AddHttpClient<IDoctorService, DoctorService>();
            services.AddHttpClient<IBerkasService, BerkasService>();
            services.AddHttpClient<IEpoService, EpoService>();
            services.AddHttpClient<IMobileJknService, MobileJknService>();
            services.AddHttpClient<IMobileJknServiceHospital, MobileJknServiceHospital>();
            services.AddHttpClient<IMobileNonJknService, MobileNonJknService>();
            services.AddHttpClient<ICurlService, CurlService>();
            services.AddHttpClient<ISatuSehatResourcesService, SatuSehatResourcesService>();
            services.AddHttpClient<ISatuSehatService, SatuSehatService>();
            return services;
        }
    }
}
