/*
 * A ticket with its id, status and messages; Messages starts as an empty list.
 */
using System.Collections.Generic;

namespace PeldaRel.Services
{
    public class TicketDetail
    {
        public int Id { get; set; }
        public string Status { get; set; } = "";
        public List<TicketMessage> Messages { get; set; } = new();
    }
}
