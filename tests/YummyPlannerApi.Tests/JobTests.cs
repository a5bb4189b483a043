using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using YummyPlannerApi.Models;
using YummyPlannerApi.Models.Facil;
using static YummyPlannerApi.Tests.ApiFactory;

namespace YummyPlannerApi.Tests
{
    // Una prueba corta por cada trabajo del controlador
    public class JobTests
    {
        [Fact]
        public async Task GetCars_ListsEveryCar()
        {
            using var api = new ApiFactory();
            api.Db(db => { db.Cars.AddRange(new Car(), new Car()); return 0; });

            var cars = await api.CreateClient().GetFromJsonAsync<JsonElement[]>($"{Base}/get-cars");

            Assert.Equal(2, cars!.Length);
        }

        [Fact]
        public async Task Login_SavesRefreshTokenForFourDays()
        {
            using var api = new ApiFactory();
            var user = api.AddUser("ANA");

            var tokens = await api.LoginAsync(api.CreateClient(), "ANA");

            Assert.False(string.IsNullOrEmpty(tokens.GetProperty("accessToken").GetString()));
            var saved = api.Db(db => db.UserTokens.Single(t => t.UserId == user.Id));
            Assert.Equal(tokens.GetProperty("refreshToken").GetString(), saved.RefreshToken);
            Assert.InRange(saved.RefreshTokenExpiracy, DateTime.UtcNow.AddDays(3.9), DateTime.UtcNow.AddDays(4));
        }

        [Fact]
        public async Task GetUser_ReturnsTheTokensUser()
        {
            using var api = new ApiFactory();
            api.AddUser("ANA");
            api.AddUser("LUIS");
            var client = await api.ClientOfAsync("LUIS");

            var user = await client.GetFromJsonAsync<JsonElement>($"{Base}/getuser");

            Assert.Equal("LUIS", user.GetProperty("username").GetString());
        }

        [Fact]
        public async Task GetAgents_ListsAgentsOfTheCity()
        {
            using var api = new ApiFactory();
            api.AddUser("ANA");
            api.AddUser("LUIS", level: 2);
            var client = await api.ClientOfAsync("ANA");

            var agents = await client.GetFromJsonAsync<JsonElement[]>($"{Base}/get-agents");

            Assert.Equal(new[] { "ANA", "LUIS" }, agents!.Select(a => a.GetProperty("username").GetString()));
        }

        [Fact]
        public async Task PostFollowUpTicket_AddsTicket()
        {
            using var api = new ApiFactory();

            var response = await api.CreateClient().PostAsJsonAsync($"{Base}/quality/post-followup-ticket", new { userId = 1, costumerName = "Cliente" });

            var id = await response.Content.ReadFromJsonAsync<int>();
            var ticket = api.Db(db => db.FacilFollowUpTicket.Single());
            Assert.Equal(ticket.TicketId, id);
            Assert.Equal("Cliente", ticket.CostumerName);
            Assert.InRange(ticket.CreatedDate, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddMinutes(1));
        }

        [Fact]
        public async Task GetTickets_ListsTheUsersOpenTickets()
        {
            using var api = new ApiFactory();
            var client = api.CreateClient();
            await client.PostAsJsonAsync($"{Base}/quality/post-followup-ticket", new { userId = 1, costumerName = "Cliente" });

            var response = await client.PostAsJsonAsync($"{Base}/quality/get-tickets", new { userId = 1, isClosed = false });

            var tickets = await response.Content.ReadFromJsonAsync<JsonElement[]>();
            Assert.Equal("Cliente", Assert.Single(tickets!).GetProperty("costumerName").GetString());
        }

        [Fact]
        public async Task DoFollowUp_SavesAttemptWithNumberAndDate()
        {
            using var api = new ApiFactory();
            var ticketId = api.Db(db => db.FacilFollowUpTicket.Add(new FacilFollowUpTicket { UserId = 1 }).Entity).TicketId;

            var response = await api.CreateClient().PostAsJsonAsync($"{Base}/quality/do-follow-up", new { ticketId, description = "Llamada" });

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            var attempt = api.Db(db => db.FacilFollowAttemp.Single());
            Assert.Equal((ticketId, 1, "Llamada"), (attempt.TicketId, attempt.AttempNumber, attempt.Description));
            Assert.InRange(attempt.Date, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);
        }

        [Fact]
        public async Task RefreshToken_GivesNewTokens()
        {
            using var api = new ApiFactory();
            api.AddUser("ANA");
            var client = api.CreateClient();
            var login = await api.LoginAsync(client, "ANA");

            var response = await client.PostAsync($"{Base}/refresh-token", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["Username"] = "ANA",
                ["RefreshToken"] = login.GetProperty("refreshToken").GetString()!
            }));

            var tokens = await response.Content.ReadFromJsonAsync<JsonElement>();
            var newRefreshToken = tokens.GetProperty("refreshToken").GetString();
            Assert.NotEqual(login.GetProperty("refreshToken").GetString(), newRefreshToken);
            Assert.Equal(newRefreshToken, api.Db(db => db.UserTokens.Single().RefreshToken));
            Assert.False(string.IsNullOrEmpty(tokens.GetProperty("accessToken").GetString()));
        }

        [Fact]
        public async Task MigrateUsers_AddsLegacyUsersAsActive()
        {
            using var api = new ApiFactory();
            api.Legacy(db => { db.FacilUsers.Add(new FacilUser { Username = "ANA", FullName = "Ana Ruiz", IsActive = 0, UserLevel = 3, CityId = 2 }); return 0; });

            var response = await api.CreateClient().PostAsync(Base, null);

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            var user = api.Db(db => db.Users.Single());
            Assert.Equal(("ANA", "Ana Ruiz", true, 3, 2), (user.Username, user.FullName, user.IsActive, user.UserLevel, user.CityId));
        }
    }
}
