/*
 * A role, with its id, a text Reference and a name per language.
 */
using System;

namespace Administration.Data.Models.Structure
{
    public class Role
    {
        public Guid RoleId { get; set; }
        public string Reference { get; set; }
        public TranslatedProperty Name { get; set; }
    }
}
