/*
 * A group within an organisation, with a group type, a name and description per language, a start
 * and end date, flags, its members and a role.
 */
using System;
using System.Collections.Generic;

namespace Administration.Data.Models.Structure
{
    public class Group
    {
        public Guid GroupId { get; set; }
        public Guid OrganisationId { get; set; }
        public Guid GroupTypeId { get; set; }
        public TranslatedProperty Name { get; set; }
        public TranslatedProperty Description { get; set; }
        public DateTimeOffset StartDate { get; set; }
        public DateTimeOffset EndDate { get; set; }
        public bool Archived { get; set; }
        public bool Integrated { get; set; }
        public List<User> Users { get; set; }
        public Role Role { get; set; }
        /// <summary>
        /// In a user's Groups, the role that user holds in this group.
        /// </summary>
        public Guid? GroupRoleId { get; set; }
    }
}
