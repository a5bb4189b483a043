/*
 * Entities for the main store (a car, the current user shape and its refresh token row), plus the
 * request bodies for login and token refresh.
 */
using System.ComponentModel.DataAnnotations;

namespace YummyPlannerApi.Models
{
    public class Car
    {
        public int Id { get; set; }
    }

    public class NewFacilUser
    {
        public int Id { get; set; }
        public string Username { get; set; } = "";
        public string? FullName { get; set; }
        public bool IsActive { get; set; }
        public int UserLevel { get; set; }
        public int CityId { get; set; }
        public UserToken? UserToken { get; set; }
    }

    // Un refresh token por usuario: UserId es la llave y la foránea
    public class UserToken
    {
        [Key]
        public int UserId { get; set; }
        public string RefreshToken { get; set; } = "";
        /// <summary>
        /// Stored in UTC; the login test expects it to fall about four days after login.
        /// </summary>
        public DateTime RefreshTokenExpiracy { get; set; }
    }

    public class LoginRequest
    {
        public string? Username { get; set; }
    }

    public class TokenRequest
    {
        public string? Username { get; set; }
        public string? RefreshToken { get; set; }
    }
}
