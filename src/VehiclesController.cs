/*
 * Exposes HTTP endpoints under facil/Vehicles for listing cars, signing staff in with JWT access
 * tokens and rotating refresh tokens, listing agents by user level, and tracking customer
 * follow-up tickets and their attempts. Login and RefreshToken share GenerateJwtToken and
 * GenerateRefreshToken, and both store the refresh token with a four-day expiry in the user's
 * UserTokens row. Endpoints marked Authorize rely on the username carried in the token, which
 * GetUser and GetCurrentUser look up in the Users table. MigrateUsers copies users from the
 * rentacar context into the Users table of the main context.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.Tokens;
using YummyPlannerApi.Data;
using YummyPlannerApi.Models;
using YummyPlannerApi.Models.Facil;

namespace YummyPlannerApi.Controllers
{
    [Route("facil/[controller]")]
    public class VehiclesController : ControllerBase
    {
        /// <summary>
        /// Main context holding cars, users, user tokens, follow-up tickets and attempts; every
        /// endpoint reads or writes through it.
        /// </summary>
        private readonly VehiclesDbContext _dbContext;
        /// <summary>
        /// Read only by MigrateUsers, as the source of users to copy.
        /// </summary>
        private readonly RentacarDbContext rentacarDbContext;
        /// <summary>
        /// Supplies the JwtSettings SecurityKey, Issuer and Audience values read each time an
        /// access token is built.
        /// </summary>
        public readonly IConfiguration _configuration;
        public VehiclesController(VehiclesDbContext dbContext, IConfiguration configuration, RentacarDbContext rentacarDbContext)
        {
            _dbContext = dbContext;
            _configuration = configuration;
            this.rentacarDbContext = rentacarDbContext;
        }

        [HttpGet("get-cars")]
        public async Task<IActionResult> GetCars()
        {
            try
            {
                var cars = await _dbContext.Cars.ToListAsync(); // Consultar todos los autos
                return Ok(cars); // Devolver la lista de autos
            }
            catch (Exception ex)
            {
                // Any exception while querying cars becomes a 400 carrying the exception message.
                return BadRequest(ex.Message);
            }
        }
        [HttpPost("login")]
        public async Task<IActionResult> Login([FromBody] LoginRequest request)
        {
            // Validar el usuario con tu base de datos
            var user = _dbContext.Users.FirstOrDefault(u => u.Username == request.Username);

            // An unknown username ends here with 401, before any token row is created or changed.
            if (user == null)
            {
                return Unauthorized("Usuario o  contraseña invalido.");
            }

            // Generar un token
            var refreshToken = GenerateRefreshToken();
            var refreshTokenExpiry = DateTime.UtcNow.AddDays(4); // Duración de 4 días para el refresh token

            // Guardar el refresh token en la tabla UserTokens
            var userToken = _dbContext.UserTokens.FirstOrDefault(ut => ut.UserId == user.Id);
            // Login keeps one token row per user, creating it on first login and otherwise
            // overwriting it, so the refresh token from an earlier login stops matching in
            // RefreshToken.
            if (userToken == null)
            {
                userToken = new UserToken
                {
                    UserId = user.Id,
                    RefreshToken = refreshToken,
                    RefreshTokenExpiracy = refreshTokenExpiry
                };
                _dbContext.UserTokens.Add(userToken);
            }
            else
            {
                userToken.RefreshToken = refreshToken;
                userToken.RefreshTokenExpiracy = refreshTokenExpiry;
            }

            // The save happens before the access token is built, so if it throws, the client
            // receives no tokens.
            await _dbContext.SaveChangesAsync();

            // Generar el token JWT
            var token = GenerateJwtToken(user);

            // The client later sends this refresh token together with its username to
            // refresh-token.
            return Ok(new { accessToken = token, refreshToken });
        }

        [Authorize]
        [HttpGet("getuser")]
        public async Task<IActionResult> GetUser()
        {
            // El método GetUser obtiene el nombre de usuario del token
            var username = User.FindFirst(ClaimTypes.NameIdentifier)?.Value;
            // GenerateJwtToken puts the username in the sub claim, and the JWT handler's default
            // inbound claim mapping exposes sub as NameIdentifier, which is what was read above.
            if (username == null)
            {
                return Unauthorized("User not authenticated.");
            }

            var employee = await _dbContext.Users.FirstOrDefaultAsync(u => u.Username == username);
            if (employee == null)
            {
                return NotFound("User not found.");
            }
            Console.WriteLine($"Facil Employee: {employee} loaded.");
            // The whole user entity is returned as stored.
            return Ok(employee);

        }

        [Authorize]
        [HttpGet("get-agents")]
        public async Task<IActionResult> GetAgents()
        {
            // Usernames dropped from the result after the level filter; the comparison is exact
            // and case-sensitive and runs in memory.
            var forbidden = new string[] { "RAMIRO", "SOPORTE", "ADMIN", "LUCINDA", "TOMAS VEGA", "BRUNO","PABLO" };

            var user = await GetCurrentUser();

            // Users below level 3, and tokens whose username no longer exists, get 401.
            if (user == null || user.UserLevel < 3)
            {
                return Unauthorized("Not authenticated");
            }

            List<NewFacilUser> employees = new();
            // Level 3 sees active users of its own city below level 4, e.g. a level 3 user in city
            // 5 gets active city-5 users of levels up to 3. Level 4 and above sees every active
            // user whose CityId is not 0, at any level.
            if (user.UserLevel == 3)
            {
                employees = await _dbContext.Users.Where(u => u.CityId == user.CityId && u.IsActive == true && u.UserLevel < 4).ToListAsync();
            }
            else if (user.UserLevel > 3)
            {
                employees = await _dbContext.Users.Where(u => u.CityId != 0 && u.IsActive == true).ToListAsync();
            }

            employees = employees.Where(u => !forbidden.Any(f => u.Username == f)).ToList();

            return Ok(employees);
        }

        [Authorize]
        [HttpPost("quality/post-followup-ticket")]
        public async Task<IActionResult> PostNewFollowUp([FromBody] FacilFollowUpTicket model)
        {
            // Upsert keyed by TicketId: an unknown id adds the posted ticket as a new row, a known
            // id updates the stored one.
            FacilFollowUpTicket? ticket = _dbContext.FacilFollowUpTicket.FirstOrDefault(t => t.TicketId == model.TicketId);
            if (ticket == null)
            {
                _dbContext.Add(model);
            }
            else
            {
                // Only these fields are copied onto the stored ticket; SourceChannel, CreatedDate
                // and its attempts keep their stored values.
                ticket.UserId = model.UserId;
                ticket.CostumerTel = model.CostumerTel;
                ticket.CostumerEmail = model.CostumerEmail;
                ticket.CostumerName = model.CostumerName;
                ticket.IsClosed = model.IsClosed;
                ticket.BookingId = model.BookingId;
                ticket.InterestedDateEnd = model.InterestedDateEnd;
                ticket.InterestedDateStart = model.InterestedDateStart;
                ticket.ProductDesired = model.ProductDesired;

            }

            // The synchronous save commits either the insert or the field updates.
            _dbContext.SaveChanges();
            return Ok(model.TicketId);
        }

        [Authorize]
        [HttpPost("quality/get-tickets")]
        public async Task<IActionResult> GetTickets([FromBody] GetTicketModel ticketModel) 
        {
            // Returns tickets of the given user with the requested open or closed state created in
            // the last 30 days by the server's local clock, each with its attempts mapped to DTOs.
            var tickets = await _dbContext.FacilFollowUpTicket
            .Where(t => t.UserId == ticketModel.UserId && t.IsClosed == ticketModel.IsClosed && t.CreatedDate > DateTime.Now.AddDays( - 30))
            .Include(t => t.FacilFollowUpAttemps)
            .Select(t => new FacilFollowUpTicketDto
            {
                TicketId = t.TicketId,
                IsClosed = t.IsClosed,
                CostumerName = t.CostumerName,
                CostumerEmail = t.CostumerEmail,
                CostumerTel = t.CostumerTel,
                CreatedDate = t.CreatedDate,
                SourceChannel = t.SourceChannel,
                ProductDesired = t.ProductDesired,
                BookingId = t.BookingId,
                InterestedDateStart= t.InterestedDateStart,
                InterestedDateEnd= t.InterestedDateEnd,
                UserId = t.UserId,
                FacilFollowUpAttemps = t.FacilFollowUpAttemps.Select(a => new FacilFollowUpAttempDto
                {
                    AttempNumber = a.AttempNumber,
                    Date = a.Date,
                    Description = a.Description,
                    ReasonStatus = a.ReasonStatus     
                }).ToList()
            })
            .ToListAsync();

            return Ok(tickets);

        }

        [Authorize]
        [HttpPost("quality/do-follow-up")]
        public async Task<IActionResult> DoFollowUpAttemp([FromBody] FacilFollowUpAttemp followAttemp)
        {
            if (!ModelState.IsValid)
            {
                // Invalid bodies are rejected before any counting or saving.
                return BadRequest(ModelState);
            }
            // The attempt date is set on the server in UTC, replacing whatever the client sent.
            followAttemp.Date = DateTime.UtcNow;
            // Attempts are numbered per ticket from 1: with 2 attempts already stored for the
            // ticket, the new one gets number 3.
            int lastCount = await _dbContext.FacilFollowAttemp.Where(fa => fa.TicketId == followAttemp.TicketId).CountAsync();
            followAttemp.AttempNumber = lastCount + 1;
            _dbContext.FacilFollowAttemp.Add(followAttemp);
            await _dbContext.SaveChangesAsync();
            return Ok();
        }

        /// <summary>
        /// Returns null when the token has no NameIdentifier claim or no user has that username, so
        /// callers must check for null.
        /// </summary>
        private async Task<NewFacilUser> GetCurrentUser()
        {
            var username = User.FindFirst(ClaimTypes.NameIdentifier)?.Value;
            var user = await _dbContext.Users.FirstOrDefaultAsync(u => u.Username == username);
            return user;
        }

        [Authorize]
        public async Task MigrateUsers()
        {
            // Takes rentacar users whose IsActive is 0 and keeps the first row of each username
            // group, so a username repeated in the source yields one candidate.
            var facilRentacarUsers = rentacarDbContext.FacilUsers.Where(u => u.IsActive == 0)
            .GroupBy(u => u.Username) // Elimina duplicados por Username
            .Select(g => g.First())   // Selecciona solo el primer registro de cada grupo
            .ToList();

            // Existing usernames are loaded once into a set so each candidate is checked without
            // another query; matches are skipped, so a second run adds none of the users the first
            // run added.
            var newUsernames = _dbContext.Users.Select(u => u.Username).ToHashSet();


            // Crear una lista para almacenar los nuevos usuarios a agregar
            List<NewFacilUser> newUsers = new List<NewFacilUser>();

            foreach (var user in facilRentacarUsers)
            {
                // Verificar si el usuario ya existe en _dbContext
                if (!newUsernames.Contains(user.Username))
                {
                    // Each copied user is marked active, with the source level and city cast to
                    // int.
                    var newFacilUser = new NewFacilUser
                    {
                        Username = user.Username,
                        FullName = user.FullName,
                        IsActive = true, // Establecemos el estado como activo
                        UserLevel = (int)user.UserLevel, // Convertimos el nivel de usuario a int
                        CityId = (int)user.CityId // Convertimos el ID de ciudad a int
                    };

                    // Agregar el nuevo usuario a la lista
                    newUsers.Add(newFacilUser);
                }
            }
            // All new users are added and saved in one call.
            await _dbContext.Users.AddRangeAsync(newUsers);
            await _dbContext.SaveChangesAsync();
        }


        [HttpPost("refresh-token")]
        public async Task<IActionResult> RefreshToken(TokenRequest tokenRequest)
        {
            // Buscar el usuario por su nombre de usuario
            var user = await _dbContext.Users.Include(u=>u.UserToken)
                .SingleOrDefaultAsync(u => u.Username == tokenRequest.Username);

            // SingleOrDefaultAsync throws if several users share the username; a missing user or
            // missing token row gets 401.
            if (user == null || user.UserToken == null)
            {
                return Unauthorized("Invalid username or token.");
            }

            // Verificar el refresh token y la expiración
            if (user.UserToken.RefreshToken != tokenRequest.RefreshToken)
            {
                return Unauthorized("Invalid refresh token.");
            }

            // A token whose expiry equals the current instant already counts as expired.
            if (user.UserToken.RefreshTokenExpiracy <= DateTime.UtcNow)
            {
                return Unauthorized("Refresh token has expired.");
            }

            // Generar un nuevo access token
            var newAccessToken = GenerateJwtToken(user);

            // Generar un nuevo refresh token
            var newRefreshToken = GenerateRefreshToken();
            // Rotation replaces the stored refresh token, so each refresh token can be exchanged
            // only once.
            user.UserToken.RefreshToken = newRefreshToken; // Guardar el nuevo refresh token
            user.UserToken.RefreshTokenExpiracy = DateTime.UtcNow.AddDays(4); // Duración de 4 días para el refresh token

            // Actualizar la base de datos
            await _dbContext.SaveChangesAsync();

            // The client must keep the new pair, since the refresh token it sent no longer
            // matches.
            return Ok(new
            {
                accessToken = newAccessToken,
                refreshToken = newRefreshToken
            });
        }

        private string GenerateJwtToken(NewFacilUser user)
        {
            // If the key setting is absent, GetBytes receives null and throws, so no token is
            // issued.
            var securityKey = _configuration["JwtSettings:SecurityKey"];
            var signingKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(securityKey));
            var signingCredentials = new SigningCredentials(signingKey, SecurityAlgorithms.HmacSha256);

            // Role carries the numeric UserLevel as text, e.g. level 3 becomes role "3"; Jti is a
            // fresh GUID so each issued token has its own id.
            var claims = new[]
            {
            new Claim(JwtRegisteredClaimNames.Sub, user.Username),
            new Claim(JwtRegisteredClaimNames.Jti, Guid.NewGuid().ToString()),
            new Claim(ClaimTypes.Role, user.UserLevel.ToString())
        };

            // Access tokens last four days, the same span given to refresh tokens.
            var token = new JwtSecurityToken(
                issuer: _configuration["JwtSettings:Issuer"],  // Emisor del token
                audience: _configuration["JwtSettings:Audience"],  // Audiencia del token
                claims: claims,  // Los claims (datos) que quieres incluir en el token
                expires: DateTime.UtcNow.AddDays(4),// Expiración de 4 días
                signingCredentials: signingCredentials  // Las credenciales de firma
            );

            return new JwtSecurityTokenHandler().WriteToken(token);
        }


        /// <summary>
        /// Draws 32 bytes from the cryptographic random generator and Base64-encodes them into a
        /// 44-character string.
        /// </summary>
        private string GenerateRefreshToken()
        {
            var randomBytes = new byte[32];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(randomBytes);
                return Convert.ToBase64String(randomBytes);
            }
        }

    }

}
