/*
 * An Entity Framework Core context over the standard Identity tables for IdentityUser, configured
 * entirely by the options its constructor receives.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;

namespace ZalvaZo.Seguridad.API.Extensions;

internal class NEIdentityDbContext : IdentityDbContext<IdentityUser>
{
    public NEIdentityDbContext(DbContextOptions<NEIdentityDbContext> options) : base(options)
    {
    }
}
