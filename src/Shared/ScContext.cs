/*
 * Exposes the back end's tables through Entity Framework Core over PostgreSQL with Npgsql. Callers
 * here open one short-lived context per operation in a using block, so no tracked state carries
 * over between calls.
 */
using Microsoft.EntityFrameworkCore;
using Shared.SmartScale;
using System.Configuration;

namespace Shared
{
    /// <summary>
    /// The back end's database, reached through the connection string "ScContext".
    /// </summary>
    public class ScContext : DbContext
    {
        public DbSet<Worker> Workers { get; set; }
        public DbSet<SessionState> SessionStates { get; set; }
        public DbSet<SessionActive> SessionActives { get; set; }
        public DbSet<EndPointKey> EndPointKeys { get; set; }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            optionsBuilder.UseNpgsql(ConfigurationManager.ConnectionStrings["ScContext"].ConnectionString);
        }
    }
}
