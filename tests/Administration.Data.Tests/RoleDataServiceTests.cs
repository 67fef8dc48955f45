/*
 * Checks role lookups against the seeded tree: listing all roles returns every organisation's role
 * in seeding order, while one organisation sees only its own and its ancestors' roles.
 */
namespace Administration.Data.Tests
{
    public class RoleDataServiceTests
    {
        private readonly StandIns _s = new();

        [Fact]
        public async Task AllRolesComeFromBothProviders()
        {
            var all = new[] { "Admin", "Student", "Teacher", "Guest" };

            Assert.Equal(all, (await _s.Roles.GetAllRoles()).Select(r => r.Reference));
            Assert.Equal(all, (await _s.Roles.GetAllRolesNonHierarchy()).Select(r => r.Reference));
        }

        [Fact]
        public async Task AnOrganisationCanUseItsOwnAndItsAncestorsRolesButNotASiblingsOrAChilds()
        {
            var roles = await _s.Roles.GetRoles(_s.Child.OrganisationId);

            // Child sees Root's Admin and its own Student, but not Grandchild's Teacher or
            // Sibling's Guest.
            Assert.Equal(new[] { "Admin", "Student" }, roles.Select(r => r.Reference));
            Assert.Equal("Student", roles[1].Name["English"]);
        }
    }
}
