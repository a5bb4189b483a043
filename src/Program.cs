/*
 * Configures and starts the web API: controllers, one SQLite context per connection string, and
 * JWT bearer authentication. Each database schema is created before any request is served.
 */
using System.Text;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;
using YummyPlannerApi.Data;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddControllers();
builder.Services.AddDbContext<VehiclesDbContext>(options =>
    options.UseSqlite(builder.Configuration.GetConnectionString("Vehicles")));
builder.Services.AddDbContext<RentacarDbContext>(options =>
    options.UseSqlite(builder.Configuration.GetConnectionString("Rentacar")));

builder.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme)
    .AddJwtBearer(options =>
    {
        var jwtSettings = builder.Configuration.GetSection("JwtSettings");
        // A token passes only if its issuer, audience, lifetime and signature all check out
        // against the JwtSettings section, with the signing key taken from the UTF-8 bytes of
        // SecurityKey.
        options.TokenValidationParameters = new TokenValidationParameters
        {
            ValidateIssuer = true,
            ValidateAudience = true,
            ValidateLifetime = true,
            ValidateIssuerSigningKey = true,
            ValidIssuer = jwtSettings["Issuer"],
            ValidAudience = jwtSettings["Audience"],
            IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(jwtSettings["SecurityKey"]!))
        };
    });
builder.Services.AddAuthorization();

var app = builder.Build();

// EnsureCreated builds tables only for a database that has none, and it does not alter an existing
// schema.
using (var scope = app.Services.CreateScope())
{
    scope.ServiceProvider.GetRequiredService<VehiclesDbContext>().Database.EnsureCreated();
    scope.ServiceProvider.GetRequiredService<RentacarDbContext>().Database.EnsureCreated();
}

// Authentication runs first so the bearer identity exists when authorization checks it.
app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();

app.Run();
