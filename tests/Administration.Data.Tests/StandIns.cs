using Administration.Data.Models.Structure;
using Administration.Data.Services;
using Administration.Data.Stubs;
using Microsoft.Extensions.Logging.Abstractions;
using Synemex.Tenant.Core.Models;
using System.Text.Json;

namespace Administration.Data.Tests
{
    // The real services on the stand-ins of stubs/, as a caller builds them, over a database seeded with
    // Root > Child > Grandchild and Root > Sibling in one tenant (English by default, and French), a role
    // owned by each, a user in Child, group GroupRef1 in Child, and group type "group" owned by Root.
    internal class StandIns
    {
        /// <summary>
        /// Static, so every StandIns instance shares one tenant id, while organisation, user and
        /// group ids are new for each instance.
        /// </summary>
        public static readonly string TenantId = Guid.NewGuid().ToString();
        /// <summary>
        /// Web defaults give camelCase, case-insensitive JSON, and tests reuse this instance to
        /// reproduce serialized values exactly.
        /// </summary>
        public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

        /// <summary>
        /// One in-memory database backs several dependencies of each service, which is why the
        /// constructor passes it more than once.
        /// </summary>
        public readonly InMemoryAdministrationDatabase Database = new(Json);
        public readonly RecordingReportingDataService Reporting = new(NullLogger<ReportingDataService>.Instance, Json);
        public readonly InMemoryMyprogressUserDataService Myprogress = new();
        public readonly InMemoryTenantDataService Tenants = new();
        public readonly OrganisationDataService Organisations;
        public readonly RoleDataService Roles;
        public readonly UserDataService Users;
        public readonly GroupDataService Groups;
        public readonly ImportExportService ImportExport;

        public readonly Organisation Root = new() { OrganisationId = Guid.NewGuid(), Name = "Root", Reference = "ROOT" };
        public readonly Organisation Child = new() { OrganisationId = Guid.NewGuid(), Name = "Child", Reference = "OrgRef1", SystemId = "SYS-CHILD", Description = "The child organisation" };
        public readonly Organisation Grandchild = new() { OrganisationId = Guid.NewGuid(), Name = "Grandchild", Reference = "GRANDCHILD" };
        public readonly Organisation Sibling = new() { OrganisationId = Guid.NewGuid(), Name = "Sibling", Reference = "SIBLING" };
        public readonly Guid UserId = Guid.NewGuid();
        /// <summary>
        /// Kept as a field so the seeded user's RoleId and the role tests can refer to the role
        /// that Child owns.
        /// </summary>
        public readonly Role Student = Role("Student", "Student");
        public readonly Guid GroupId = Guid.NewGuid();
        public readonly Guid GroupTypeId = Guid.NewGuid();

        public StandIns()
        {
            Organisations = new OrganisationDataService(Database, Database, Json, NullLogger<OrganisationDataService>.Instance, Myprogress, Reporting);
            Roles = new RoleDataService(Database, Json, NullLogger<RoleDataService>.Instance, Database);
            Users = new UserDataService(Database, Json, Reporting);
            Groups = new GroupDataService(Database, Json, Reporting);
            // Import and export depends on the services built above, so it is created last.
            ImportExport = new ImportExportService(Database, Json, Organisations, new GroupTypeDataService(Database), Groups,
                Users, Roles, Tenants, new EFCoreODataProvider(), NullLogger<ImportExportService>.Instance);

            Tenants.SetTenantLanguages(Guid.Parse(TenantId), new List<LocalizationModel>
            {
                new LocalizationModel { Name = "English", Default = true },
                new LocalizationModel { Name = "French" }
            });

            Database.AddOrganisation(Root, TenantId);
            // Each organisation is added after its parent and is given the parent's id, which
            // forms Root > Child > Grandchild and Root > Sibling.
            Database.AddOrganisation(Child, TenantId, Root.OrganisationId);
            Database.AddOrganisation(Grandchild, TenantId, Child.OrganisationId);
            Database.AddOrganisation(Sibling, TenantId, Root.OrganisationId);
            Database.AddRole(Root.OrganisationId, Role("Admin", "Administrator"));
            Database.AddRole(Child.OrganisationId, Student);
            Database.AddRole(Grandchild.OrganisationId, Role("Teacher", "Teacher"));
            Database.AddRole(Sibling.OrganisationId, Role("Guest", "Guest"));
            Database.AddUser(new User
            {
                UserId = UserId, OrganisationId = Child.OrganisationId, RoleId = Student.RoleId, Email = "existing@example.com",
                FirstName = new TranslatedProperty { ["English"] = "Existing" }, LastName = new TranslatedProperty { ["English"] = "User" }
            });
            // The group type is owned by Root, while the group below lives in Child and refers to
            // the type by GroupTypeId.
            Database.AddGroupType(Root.OrganisationId, new GroupType { GroupTypeId = GroupTypeId, Name = new TranslatedProperty { ["English"] = "group" } });
            Database.AddGroup(new Group
            {
                GroupId = GroupId, OrganisationId = Child.OrganisationId, GroupTypeId = GroupTypeId,
                Name = new TranslatedProperty { ["English"] = "Group 1" }, Description = new TranslatedProperty { ["English"] = "The first group" }
            }, "GroupRef1");
        }

        /// <summary>
        /// Gives each role a new id and an English-only name, so every call makes a distinct role.
        /// </summary>
        private static Role Role(string reference, string name)
        {
            return new Role { RoleId = Guid.NewGuid(), Reference = reference, Name = new TranslatedProperty { ["English"] = name } };
        }
    }
}
