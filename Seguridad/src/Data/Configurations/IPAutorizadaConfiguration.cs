/*
 * Attaches database descriptions to the authorized-IP table and three of its columns. The context
 * applies it while building the model, alongside the annotations on the entity class.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Seguridad.Models.POCO;

namespace Seguridad.Data.Configurations
{
    public class IPAutorizadaConfiguration : IEntityTypeConfiguration<IPAutorizada>
    {
        public void Configure(EntityTypeBuilder<IPAutorizada> entity)
        {
            // HasComment only records metadata, so migrations emit table and column descriptions
            // without changing types, keys or the unique IP index.
            entity.HasComment("Direcciones IP autorizadas para utilizar los servicios Web");

            entity.Property(e => e.IPAutorizadaId).HasComment("Identificador unico interno de la IP autorizada");

            entity.Property(e => e.Activa).HasComment("Indica que la dirección autorizada está activa");

            entity.Property(e => e.IP).HasComment("Dirección IP autorizada");
        }
    }
}
