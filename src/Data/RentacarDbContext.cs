using Microsoft.EntityFrameworkCore;
using YummyPlannerApi.Models.Facil;

namespace YummyPlannerApi.Data
{
    // Base de datos del sistema rent-a-car anterior (aquí, un archivo SQLite)
    public class RentacarDbContext : DbContext
    {
        public RentacarDbContext(DbContextOptions<RentacarDbContext> options) : base(options)
        {
        }

        public DbSet<FacilUser> FacilUsers { get; set; }
    }
}
