/*
 * Adds database descriptions to the user table and four of its columns. The password, name,
 * document, unit, email and phone columns get no description here.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Seguridad.Models.POCO;

namespace Seguridad.Data.Configurations
{
    public class UsuarioConfiguration : IEntityTypeConfiguration<Usuario>
    {
        public void Configure(EntityTypeBuilder<Usuario> entity)
        {
            entity.HasComment("Los usuarios del sistema.");

            entity.Property(e => e.UsuarioId).HasComment("Identificador del usuario.");

            // Activo maps to a nullable bool, so besides the 1 and 0 described here the column can
            // also hold null.
            entity.Property(e => e.Activo).HasComment("Determina si un usuario está activo: 1(el usuario se encuentra activo), 0(el usuario no se encuentra activo).");

            entity.Property(e => e.Login).HasComment("Login del usuario.");

            entity.Property(e => e.UsuarioOrigenId).HasComment("Id del origen del usuario segun la tabla uor");
        }
    }
}
