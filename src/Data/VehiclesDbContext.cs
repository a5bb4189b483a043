/*
 * EF Core context for the main SQLite store, holding cars, users, refresh tokens, follow-up
 * tickets and their attempts.
 */
using Microsoft.EntityFrameworkCore;
using YummyPlannerApi.Models;
using YummyPlannerApi.Models.Facil;

namespace YummyPlannerApi.Data
{
    public class VehiclesDbContext : DbContext
    {
        public VehiclesDbContext(DbContextOptions<VehiclesDbContext> options) : base(options)
        {
        }

        public DbSet<Car> Cars { get; set; }
        public DbSet<NewFacilUser> Users { get; set; }
        public DbSet<UserToken> UserTokens { get; set; }
        public DbSet<FacilFollowUpTicket> FacilFollowUpTicket { get; set; }
        public DbSet<FacilFollowUpAttemp> FacilFollowAttemp { get; set; }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // One-to-one with no navigation back from the token: UserToken.UserId is both the
            // foreign key to NewFacilUser.Id and the token's key, so each user has at most one
            // token row.
            modelBuilder.Entity<NewFacilUser>()
                .HasOne(u => u.UserToken)
                .WithOne()
                .HasForeignKey<UserToken>(t => t.UserId);

            // La base de datos pone la fecha de creación si el ticket no la trae
            modelBuilder.Entity<FacilFollowUpTicket>()
                .Property(t => t.CreatedDate)
                .HasDefaultValueSql("CURRENT_TIMESTAMP");
        }
    }
}
