/*
 * Entity Framework context over the security database, exposing the authorized-IP and user tables.
 * The parameterless constructor loads application configuration itself, and OnConfiguring then
 * connects to SQL Server with the SeguridadConnection string. The options constructor lets a
 * caller or dependency injection supply the provider instead. The model combines the entity
 * annotations with the two configuration classes.
 */
using Comunes.Servicio;
using Comunes.Servicio.Helpers;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Seguridad.Data.Configurations;
using Seguridad.Models.POCO;
namespace Seguridad.Data
{
    public class ZalvaZoSeguridadContext : DbContext
    {
        private IConfiguration _configuration;
        public ZalvaZoSeguridadContext()
        {            
            // Only this constructor fills _configuration; the options constructor leaves it null,
            // so OnConfiguring must not read it once options are set.
            _configuration = Utility.GetConfiguration(null, false, true);
        }

        public ZalvaZoSeguridadContext(DbContextOptions<ZalvaZoSeguridadContext> options)
            : base(options)
        {
        }

        public virtual DbSet<IPAutorizada> IPAutorizada { get; set; }
        public virtual DbSet<Usuario> Usuario { get; set; }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            // Skipped when options were passed in, so injected settings take precedence over the
            // configured connection string.
            if (!optionsBuilder.IsConfigured)
            {
                optionsBuilder.UseSqlServer(_configuration.GetConnectionString("SeguridadConnection"));
            }
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.ApplyConfiguration(new IPAutorizadaConfiguration());
            modelBuilder.ApplyConfiguration(new UsuarioConfiguration());
        }
    }
}
