using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using YummyPlannerApi.Data;
using YummyPlannerApi.Models;

namespace YummyPlannerApi.Tests
{
    // El servicio completo, con sus dos bases SQLite en una carpeta temporal
    public class ApiFactory : WebApplicationFactory<Program>
    {
        public const string Base = "/facil/vehicles";
        private readonly string _folder = Directory.CreateTempSubdirectory().FullName;

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            builder.UseSetting("ConnectionStrings:Vehicles", $"Data Source={_folder}/vehicles.db;Pooling=False");
            builder.UseSetting("ConnectionStrings:Rentacar", $"Data Source={_folder}/rentacar.db;Pooling=False");
        }

        public T Db<T>(Func<VehiclesDbContext, T> work) => InScope(work);

        public T Legacy<T>(Func<RentacarDbContext, T> work) => InScope(work);

        private T InScope<TContext, T>(Func<TContext, T> work) where TContext : Microsoft.EntityFrameworkCore.DbContext
        {
            using var scope = Services.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<TContext>();
            var result = work(context);
            context.SaveChanges();
            return result;
        }

        public NewFacilUser AddUser(string username, int level = 3, int city = 1, bool active = true) =>
            Db(db => db.Users.Add(new NewFacilUser { Username = username, UserLevel = level, CityId = city, IsActive = active }).Entity);

        public async Task<JsonElement> LoginAsync(HttpClient client, string username)
        {
            var response = await client.PostAsJsonAsync($"{Base}/login", new { username });
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadFromJsonAsync<JsonElement>();
        }

        public async Task<HttpClient> ClientOfAsync(string username)
        {
            var client = CreateClient();
            var tokens = await LoginAsync(client, username);
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", tokens.GetProperty("accessToken").GetString());
            return client;
        }

        public override async ValueTask DisposeAsync()
        {
            await base.DisposeAsync();
            Directory.Delete(_folder, true);
        }
    }
}
