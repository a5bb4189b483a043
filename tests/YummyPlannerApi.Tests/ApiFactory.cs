/*
 * Hosts the whole API in memory for tests, pointing both connection strings at SQLite files in a
 * temporary folder of its own. Its helpers seed rows through scoped contexts and make the HTTP
 * calls the tests need. LoginAsync returns the token pair, and ClientOfAsync logs in first to get
 * a client that sends the access token as a bearer header.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using YummyPlannerApi.Data;
using YummyPlannerApi.Models;
using YummyPlannerApi.Models.Facil;

namespace YummyPlannerApi.Tests
{
    public record Tokens(string AccessToken, string RefreshToken);

    // El servicio completo, con sus dos bases SQLite en una carpeta temporal
    public class ApiFactory : WebApplicationFactory<Program>
    {
        public const string Base = "/facil/vehicles";
        /// <summary>
        /// Each factory gets its own folder, so tests never share database files.
        /// </summary>
        private readonly string _folder = Directory.CreateTempSubdirectory().FullName;

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            // Pooling is off so that no pooled connection holds the files open once the host
            // stops, which the folder delete in DisposeAsync relies on.
            builder.UseSetting("ConnectionStrings:Vehicles", $"Data Source={_folder}/vehicles.db;Pooling=False");
            builder.UseSetting("ConnectionStrings:Rentacar", $"Data Source={_folder}/rentacar.db;Pooling=False");
        }

        /// <summary>
        /// Each call uses a new scope and saves after work runs, so work may read or stage changes.
        /// Any entity it returns carries the id the store assigned.
        /// </summary>
        public T Db<T>(Func<VehiclesDbContext, T> work)
        {
            using var scope = Services.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<VehiclesDbContext>();
            var result = work(db);
            db.SaveChanges();
            return result;
        }

        public void AddLegacyUsers(params FacilUser[] users)
        {
            using var scope = Services.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<RentacarDbContext>();
            db.FacilUsers.AddRange(users);
            db.SaveChanges();
        }

        public NewFacilUser AddUser(string username, int level = 3, int city = 1, bool active = true) =>
            Db(db => db.Users.Add(new NewFacilUser { Username = username, UserLevel = level, CityId = city, IsActive = active }).Entity);

        /// <summary>
        /// Without a client argument, a fresh anonymous client is used, so the call carries no
        /// bearer token.
        /// </summary>
        public Task<HttpResponseMessage> PostAsync(string path, object body, HttpClient? client = null) =>
            (client ?? CreateClient()).PostAsJsonAsync(Base + path, body);

        public async Task<Tokens> LoginAsync(string username)
        {
            var response = await PostAsync("/login", new { username });
            response.EnsureSuccessStatusCode();
            return (await response.Content.ReadFromJsonAsync<Tokens>())!;
        }

        /// <summary>
        /// Refresh is posted as a form body, unlike the JSON posts.
        /// </summary>
        public Task<HttpResponseMessage> RefreshAsync(string username, string refreshToken) =>
            CreateClient().PostAsync($"{Base}/refresh-token", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["Username"] = username,
                ["RefreshToken"] = refreshToken
            }));

        public async Task<HttpClient> ClientOfAsync(string username)
        {
            var client = CreateClient();
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", (await LoginAsync(username)).AccessToken);
            return client;
        }

        public async Task<HttpResponseMessage> GetAsUserAsync(string path, string username) =>
            await (await ClientOfAsync(username)).GetAsync(Base + path);

        /// <summary>
        /// The host is disposed before the folder is deleted, so the database files are no longer
        /// in use.
        /// </summary>
        public override async ValueTask DisposeAsync()
        {
            await base.DisposeAsync();
            Directory.Delete(_folder, true);
        }
    }
}
