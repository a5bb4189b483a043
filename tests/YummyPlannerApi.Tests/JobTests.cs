/*
 * End-to-end checks of the API's endpoints. Each test starts its own ApiFactory with empty
 * databases, seeds rows directly, calls endpoints over HTTP and reads the stores back. Protected
 * endpoints are also called without a bearer token and expected to answer 401.
 */
using System.Net.Http.Json;
using YummyPlannerApi.Models;
using YummyPlannerApi.Models.Facil;
using static System.Net.HttpStatusCode;
using static YummyPlannerApi.Tests.ApiFactory;

namespace YummyPlannerApi.Tests
{
    // Una prueba por trabajo del controlador, con sus reglas y caminos de error
    public class JobTests
    {
        [Fact]
        public async Task GetCars_ListsEveryCar()
        {
            using var api = new ApiFactory();
            // Db must return a value, so seeding lambdas return 0 and discard it.
            api.Db(db => { db.Cars.AddRange(new Car(), new Car()); return 0; });

            var cars = await api.CreateClient().GetFromJsonAsync<Car[]>($"{Base}/get-cars");

            Assert.Equal(2, cars!.Length);
        }

        [Fact]
        public async Task Login_RefusesUnknownUser_AndKeepsOneFourDayTokenPerUser()
        {
            using var api = new ApiFactory();
            api.AddUser("ANA");

            Assert.Equal(Unauthorized, (await api.PostAsync("/login", new { username = "NADIE" })).StatusCode);
            // Logging in twice must leave a single token row holding the second refresh token, so
            // a new login overwrites the user's row instead of adding one. An unknown username
            // gets 401.
            await api.LoginAsync("ANA");
            var tokens = await api.LoginAsync("ANA");

            var saved = api.Db(db => db.UserTokens.Single());
            Assert.Equal(tokens.RefreshToken, saved.RefreshToken);
            // The expiry is compared with UtcNow, so it must be stored in UTC. Four days after the
            // second login falls between 3.9 and 4 days from this later moment.
            Assert.InRange(saved.RefreshTokenExpiracy, DateTime.UtcNow.AddDays(3.9), DateTime.UtcNow.AddDays(4));
        }

        [Fact]
        public async Task GetUser_ReturnsTheTokensUser_AndNeedsAToken()
        {
            using var api = new ApiFactory();
            api.AddUser("ANA");
            api.AddUser("LUIS");

            // LUIS is the second user, so getting LUIS back shows the user comes from the token
            // and not from the first row.
            var user = await (await api.GetAsUserAsync("/getuser", "LUIS")).Content.ReadFromJsonAsync<NewFacilUser>();

            Assert.Equal("LUIS", user!.Username);
            Assert.Equal(Unauthorized, (await api.CreateClient().GetAsync($"{Base}/getuser")).StatusCode);
            Assert.Equal(Unauthorized, (await api.CreateClient().GetAsync($"{Base}/get-agents")).StatusCode);
        }

        [Fact]
        public async Task GetAgents_FollowsTheCallersLevel()
        {
            using var api = new ApiFactory();
            api.AddUser("JEFA", level: 3);
            api.AddUser("ANA", level: 2);
            api.AddUser("SUPER", level: 4);
            api.AddUser("OTRA", level: 2, city: 2);
            api.AddUser("CERO", level: 2, city: 0);
            api.AddUser("BAJA", level: 2, active: false);
            api.AddUser("ADMIN", level: 2);
            async Task<IEnumerable<string>> AgentsOf(string username) =>
                (await (await api.GetAsUserAsync("/get-agents", username)).Content.ReadFromJsonAsync<NewFacilUser[]>())!.Select(u => u.Username);

            // Users are seeded in id order, and the expected lists follow it. JEFA at level 3 gets
            // only itself and ANA. SUPER at level 4 also gets itself and city 2's OTRA, but still
            // not city 0's CERO, inactive BAJA or ADMIN. ANA at level 2 gets 401.
            Assert.Equal(new[] { "JEFA", "ANA" }, await AgentsOf("JEFA"));
            Assert.Equal(new[] { "JEFA", "ANA", "SUPER", "OTRA" }, await AgentsOf("SUPER"));
            Assert.Equal(Unauthorized, (await api.GetAsUserAsync("/get-agents", "ANA")).StatusCode);
        }

        [Fact]
        public async Task PostFollowUpTicket_AddsNewTicket_AndUpdatesExistingOne()
        {
            using var api = new ApiFactory();
            api.AddUser("ANA");
            var client = await api.ClientOfAsync("ANA");

            // Posting without a ticketId creates a ticket and answers with its new id. Posting
            // again with that id updates the same row, which Single below confirms.
            var id = await (await api.PostAsync("/quality/post-followup-ticket", new { userId = 1, costumerName = "Antes" }, client)).Content.ReadFromJsonAsync<int>();
            var response = await api.PostAsync("/quality/post-followup-ticket", new { ticketId = id, userId = 1, costumerName = "Después", isClosed = true }, client);
            Assert.Equal(Unauthorized, (await api.PostAsync("/quality/post-followup-ticket", new { ticketId = id, userId = 2 })).StatusCode);

            Assert.Equal(id, await response.Content.ReadFromJsonAsync<int>());
            var ticket = api.Db(db => db.FacilFollowUpTicket.Single());
            Assert.Equal((id, "Después", true), (ticket.TicketId, ticket.CostumerName, ticket.IsClosed));
            // Neither post sent CreatedDate, yet it lies within the last UTC minute, so the
            // database default filled it on insert and the update kept it.
            Assert.InRange(ticket.CreatedDate, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);
        }

        [Fact]
        public async Task GetTickets_ListsTheUsersRecentTicketsOfTheState_WithTheirAttempts()
        {
            using var api = new ApiFactory();
            // Only the first ticket is for user 1, open and recent; the others are closed, for
            // user 2, or 31 days old. The explicit CreatedDate on the last one skips the database
            // default.
            var tickets = new[]
            {
                new FacilFollowUpTicket { UserId = 1, CostumerName = "Abierto" },
                new FacilFollowUpTicket { UserId = 1, IsClosed = true },
                new FacilFollowUpTicket { UserId = 2 },
                new FacilFollowUpTicket { UserId = 1, CreatedDate = DateTime.UtcNow.AddDays(-31) }
            };
            api.Db(db => { db.AddRange(tickets); return 0; });
            api.AddUser("ANA");
            var client = await api.ClientOfAsync("ANA");
            // The ids are read after Db has saved, by which point EF has set them from the store.
            await api.PostAsync("/quality/do-follow-up", new { tickets[0].TicketId, description = "Llamada" }, client);

            var response = await api.PostAsync("/quality/get-tickets", new { userId = 1, isClosed = false }, client);
            Assert.Equal(Unauthorized, (await api.PostAsync("/quality/get-tickets", new { userId = 1, isClosed = false })).StatusCode);

            // The single result must be the open, recent ticket, carrying the attempt just
            // recorded for it.
            var ticket = Assert.Single((await response.Content.ReadFromJsonAsync<FacilFollowUpTicketDto[]>())!);
            Assert.Equal("Abierto", ticket.CostumerName);
            Assert.Equal("Llamada", Assert.Single(ticket.FacilFollowUpAttemps).Description);
        }

        [Fact]
        public async Task DoFollowUp_NumbersAttemptsPerTicket_AndRefusesABodyThatDoesNotBind()
        {
            using var api = new ApiFactory();
            var tickets = new[] { new FacilFollowUpTicket(), new FacilFollowUpTicket() };
            api.Db(db => { db.AddRange(tickets); return 0; });
            api.AddUser("ANA");
            var client = await api.ClientOfAsync("ANA");

            // Ticket 1 gets its attempt first, yet ticket 0's attempts are numbered 1 and 2, so
            // numbering counts per ticket. The total of 3 checks that none were lost.
            foreach (var ticket in new[] { tickets[1], tickets[0], tickets[0] })
            {
                Assert.Equal(OK, (await api.PostAsync("/quality/do-follow-up", new { ticket.TicketId }, client)).StatusCode);
            }
            // A text ticketId cannot bind to the int field, so the request gets 400.
            Assert.Equal(BadRequest, (await api.PostAsync("/quality/do-follow-up", new { ticketId = "uno" }, client)).StatusCode);
            Assert.Equal(Unauthorized, (await api.PostAsync("/quality/do-follow-up", new { tickets[0].TicketId })).StatusCode);

            var attempts = api.Db(db => db.FacilFollowAttemp.Where(a => a.TicketId == tickets[0].TicketId).ToList());
            Assert.Equal(new[] { 1, 2 }, attempts.Select(a => a.AttempNumber));
            Assert.InRange(attempts[0].Date, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);
            Assert.Equal(3, api.Db(db => db.FacilFollowAttemp.Count()));
        }

        [Fact]
        public async Task RefreshToken_ReplacesTheToken_AndRefusesWrongUnknownUsedAndExpiredOnes()
        {
            using var api = new ApiFactory();
            api.AddUser("ANA");
            var old = (await api.LoginAsync("ANA")).RefreshToken;

            // A wrong token and an unknown user both get 401 and leave the stored token unchanged,
            // so the right pair still works next.
            Assert.Equal(Unauthorized, (await api.RefreshAsync("ANA", "otro")).StatusCode);
            Assert.Equal(Unauthorized, (await api.RefreshAsync("NADIE", old)).StatusCode);
            // A good refresh returns a new pair and stores the new refresh token, so sending the
            // old one again gets 401.
            var tokens = await (await api.RefreshAsync("ANA", old)).Content.ReadFromJsonAsync<Tokens>();
            Assert.Equal(tokens!.RefreshToken, api.Db(db => db.UserTokens.Single().RefreshToken));
            Assert.NotEmpty(tokens.AccessToken);
            Assert.Equal(Unauthorized, (await api.RefreshAsync("ANA", old)).StatusCode);

            // Setting the stored expiry a minute in the past makes the otherwise valid current
            // token get 401.
            api.Db(db => db.UserTokens.Single().RefreshTokenExpiracy = DateTime.UtcNow.AddMinutes(-1));
            Assert.Equal(Unauthorized, (await api.RefreshAsync("ANA", tokens.RefreshToken)).StatusCode);
        }

        [Fact]
        public async Task MigrateUsers_AddsEachNewLegacyUserOnceAsActive()
        {
            using var api = new ApiFactory();
            api.AddUser("LUIS", level: 2);
            FacilUser Legacy(string username, int isActive = 0) => new() { Username = username, FullName = "Ana Ruiz", IsActive = isActive, UserLevel = 4, CityId = 2 };
            // LUIS already exists, ANA appears twice and VIEJO holds IsActive 1. Afterwards only
            // ANA is added, once and after LUIS, with its name, level and city copied and IsActive
            // true.
            api.AddLegacyUsers(Legacy("ANA"), Legacy("ANA"), Legacy("LUIS"), Legacy("VIEJO", isActive: 1));

            var client = await api.ClientOfAsync("LUIS");

            // The migration is a POST to the base path itself, with no body, and it needs a bearer
            // token.
            Assert.Equal(Unauthorized, (await api.CreateClient().PostAsync(Base, null)).StatusCode);
            Assert.Equal(OK, (await client.PostAsync(Base, null)).StatusCode);

            var users = api.Db(db => db.Users.ToList());
            Assert.Equal(new[] { "LUIS", "ANA" }, users.Select(u => u.Username));
            Assert.Equal(("Ana Ruiz", true, 4, 2), (users[1].FullName, users[1].IsActive, users[1].UserLevel, users[1].CityId));

            // Un fallo de la migración llega a quien la pidió
            api.AddLegacyUsers(new FacilUser { Username = "SIN NIVEL" });
            Assert.Equal(InternalServerError, (await client.PostAsync(Base, null)).StatusCode);
        }
    }
}
