/*
 * An organisation as exchanged as JSON. The example seeds the root with its own id and creates a
 * child without one, then uses the id returned.
 */
using System;

namespace Administration.Data.Models.Structure
{
    public class Organisation
    {
        public Guid OrganisationId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Reference { get; set; }
        public string SystemId { get; set; }
    }
}
