/*
 * A user spreadsheet row. Its visible columns hold the identifier, translated names, email,
 * organisation reference, role and external identifier. The ExcelIgnore properties hold
 * group-to-role maps by text and by Guid, and the ids for the user, organisation and role.
 */
using Administration.Data.Contracts;
using Administration.Data.Models.Structure;
using Administration.Data.Utility;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Administration.Data.Models.DTO
{
    // A row of the users' spreadsheet; the properties' order is the order of its columns.
    public class UserRecord : IImportRecord
    {
        public string UserIdentifier { get; set; }
        public TranslatedProperty FirstName { get; set; }
        public TranslatedProperty LastName { get; set; }
        /// <summary>
        /// Required and EmailAddress take effect only when a DataAnnotations validator checks the
        /// object; the property setter itself accepts any string.
        /// </summary>
        [Required]
        [EmailAddress]
        public string Email { get; set; }
        public string OrgReference { get; set; }
        public string OrganisationRole { get; set; }
        public string ExternalIdentifier { get; set; }

        [ExcelIgnore]
        public Dictionary<string, string> GroupRoleDictionary { get; set; } = new Dictionary<string, string>();
        [ExcelIgnore]
        public Dictionary<Guid, Guid?> GroupRoleIdDictionary { get; set; } = new Dictionary<Guid, Guid?>();
        [ExcelIgnore]
        public Guid? UserId { get; set; }
        [ExcelIgnore]
        public Guid OrganisationId { get; set; }
        [ExcelIgnore]
        public Guid RoleId { get; set; }

        /// <summary>
        /// Satisfies IImportRecord with the value of the OrgReference column.
        /// </summary>
        public string GetOrganisationReference()
        {
            return OrgReference;
        }
    }
}
