/*
 * Shapes for the legacy user table and the follow-up feature, where a ticket owns a list of
 * attempts linked by their TicketId. The Dto classes mirror a ticket and its attempts without the
 * attempt's Id and TicketId. GetTicketModel holds the user id and open state that the get-tickets
 * test posts.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace YummyPlannerApi.Models.Facil
{
    // Usuario del sistema rent-a-car anterior
    public class FacilUser
    {
        public int Id { get; set; }
        public string Username { get; set; } = "";
        public string? FullName { get; set; }
        /// <summary>
        /// This is a number here but a bool on NewFacilUser. The migration test expects legacy rows
        /// holding 0 to come out active, and it leaves out the row holding 1.
        /// </summary>
        public int IsActive { get; set; }
        /// <summary>
        /// This is nullable here, unlike on NewFacilUser. The migration test expects a legacy row
        /// without a level to make the migration answer 500.
        /// </summary>
        public int? UserLevel { get; set; }
        public int? CityId { get; set; }
    }

    public class FacilFollowUpTicket
    {
        /// <summary>
        /// The attribute is needed because TicketId matches neither the Id nor the
        /// FacilFollowUpTicketId naming that EF Core would pick up as the key.
        /// </summary>
        [Key]
        public int TicketId { get; set; }
        public int UserId { get; set; }
        public string? CostumerName { get; set; }
        public string? CostumerEmail { get; set; }
        public string? CostumerTel { get; set; }
        public bool IsClosed { get; set; }
        public string? BookingId { get; set; }
        public DateTime? InterestedDateStart { get; set; }
        public DateTime? InterestedDateEnd { get; set; }
        public string? ProductDesired { get; set; }
        public string? SourceChannel { get; set; }
        public DateTime CreatedDate { get; set; }
        /// <summary>
        /// On a collection, this attribute names the foreign key on the attempt side, so attempts
        /// join on their own TicketId property.
        /// </summary>
        [ForeignKey(nameof(FacilFollowUpAttemp.TicketId))]
        public List<FacilFollowUpAttemp> FacilFollowUpAttemps { get; set; } = new();
    }

    public class FacilFollowUpAttemp
    {
        public int Id { get; set; }
        public int TicketId { get; set; }
        /// <summary>
        /// Counts from 1 within each ticket, as the follow-up test checks.
        /// </summary>
        public int AttempNumber { get; set; }
        public DateTime Date { get; set; }
        public string? Description { get; set; }
        public string? ReasonStatus { get; set; }
    }

    public class FacilFollowUpTicketDto
    {
        public int TicketId { get; set; }
        public int UserId { get; set; }
        public string? CostumerName { get; set; }
        public string? CostumerEmail { get; set; }
        public string? CostumerTel { get; set; }
        public bool IsClosed { get; set; }
        public string? BookingId { get; set; }
        public DateTime? InterestedDateStart { get; set; }
        public DateTime? InterestedDateEnd { get; set; }
        public string? ProductDesired { get; set; }
        public string? SourceChannel { get; set; }
        public DateTime CreatedDate { get; set; }
        public List<FacilFollowUpAttempDto> FacilFollowUpAttemps { get; set; } = new();
    }

    public class FacilFollowUpAttempDto
    {
        public int AttempNumber { get; set; }
        public DateTime Date { get; set; }
        public string? Description { get; set; }
        public string? ReasonStatus { get; set; }
    }

    public class GetTicketModel
    {
        public int UserId { get; set; }
        public bool IsClosed { get; set; }
    }
}
