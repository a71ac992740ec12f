/*
 * Registers a SQL Server DbContext whose connection string is looked up by name in configuration,
 * with both the context and its options scoped to the request.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

#nullable enable

namespace Comunes.Servicio.Extensions
{
    public static class DbContextExtensions
    {
        public static IServiceCollection ConfigureDbContext<TContext>(this IServiceCollection services, IConfiguration configuration, string connectionString = "DefaultConnection")
            where TContext : DbContext
        {
            return services.AddDbContext<TContext>(options =>
            {
                options.UseSqlServer(configuration.GetConnectionString(connectionString),
                o => o.UseQuerySplittingBehavior(QuerySplittingBehavior.SingleQuery));

                // With single-query splitting, a query that includes two or more collections
                // raises this warning, so the query fails with an exception instead of running as
                // one join.
                options.ConfigureWarnings(w => w.Throw(RelationalEventId.MultipleCollectionIncludeWarning));
                // Executed SQL commands are logged at Debug level.
                options.ConfigureWarnings(c => c
                .Log((RelationalEventId.CommandExecuted, LogLevel.Debug)));
            }, ServiceLifetime.Scoped, ServiceLifetime.Scoped);
        }
    }
}
