/*
 * Tests the import and export of users and groups as spreadsheets. Each test fetches the tenant's
 * template, edits cells with ClosedXML where needed, and validates, imports or exports it through
 * the import-export service. The helpers read a sheet row as the text of its cells and keep only
 * the Error messages of a result, so tests compare plain lists. Imports and updates are then
 * checked by reading back through the user and group services and the recorded reporting calls.
 */
using Administration.Data.Contracts;
using Administration.Data.Models.DTO;
using Administration.Data.Models.Structure;
using ClosedXML.Excel;

namespace Administration.Data.Tests
{
    public class ImportExportServiceTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own freshly seeded
        /// StandIns and an empty list of reporting calls.
        /// </summary>
        private readonly StandIns _s = new();

        private Task<byte[]> Template<T>() where T : IImportRecord, new()
        {
            return _s.ImportExport.GenerateImportTemplate<T>(StandIns.TenantId);
        }

        private Task<List<ValidationResult<T>>> Validate<T>(byte[] workbook) where T : IImportRecord, new()
        {
            return _s.ImportExport.ValidateImportRecordsFromStream<T>(new MemoryStream(workbook), StandIns.TenantId);
        }

        private static string[] Errors<T>(ValidationResult<T> result)
        {
            return result.Messages.Where(m => m.MessageType == "Error").Select(m => m.Message).ToArray();
        }

        /// <summary>
        /// Cells come back as text in column order, with empty cells skipped, so a blank cell
        /// shortens the list instead of leaving a gap.
        /// </summary>
        private static List<string> Row(byte[] workbook, int row)
        {
            using var book = new XLWorkbook(new MemoryStream(workbook));
            return book.Worksheet(1).Row(row).CellsUsed().Select(c => c.GetString()).ToList();
        }

        /// <summary>
        /// Reopens the bytes, applies the edit to the first sheet and saves the result to a new
        /// array; the workbook passed in is not changed.
        /// </summary>
        private static byte[] Edit(byte[] workbook, Action<IXLWorksheet> edit)
        {
            using var book = new XLWorkbook(new MemoryStream(workbook));
            edit(book.Worksheet(1));
            using var stream = new MemoryStream();
            book.SaveAs(stream);
            return stream.ToArray();
        }

        [Fact]
        public async Task UsersTemplateHasEachTranslatedColumnPerLanguageThenAGroupAndASampleRow()
        {
            var template = await Template<UserRecord>();

            // The tenant's languages here are English and French, in that order, so each
            // translated property becomes two columns. A user record ends with one GroupReference1
            // and GroupRole1 pair.
            Assert.Equal(new[] { "UserIdentifier", "FirstName(English)", "FirstName(French)", "LastName(English)", "LastName(French)",
                "Email", "OrgReference", "OrganisationRole", "ExternalIdentifier", "GroupReference1", "GroupRole1" }, Row(template, 1));
            // The sample row names OrgRef1, Student, GroupRef1 and later group; the import tests
            // rely on these matching the organisation, role and group that StandIns seeds.
            Assert.Equal(new[] { "JohnDoe123", "John (English)", "John (French)", "Doe (English)", "Doe (French)",
                "john.doe@example.com", "OrgRef1", "Student", "ExtId123", "GroupRef1", "Student" }, Row(template, 2));
        }

        [Fact]
        public async Task GroupsTemplateHasEachTranslatedColumnPerLanguageAndASampleRow()
        {
            var template = await Template<GroupRecord>();

            Assert.Equal(new[] { "Name(English)", "Name(French)", "Description(English)", "Description(French)",
                "StartDate", "EndDate", "OrgReference", "GroupTypeName" }, Row(template, 1));
            // The sample start and end dates are today plus 7 and plus 30 days, written as
            // yyyy-MM-dd.
            Assert.Equal(new[] { "Example Group (English)", "Example Group (French)", "This is an example group (English)",
                "This is an example group (French)", DateTimeOffset.Now.AddDays(7).ToString("yyyy-MM-dd"),
                DateTimeOffset.Now.AddDays(30).ToString("yyyy-MM-dd"), "OrgRef1", "group" }, Row(template, 2));
        }

        [Fact]
        public async Task TheFilledUsersTemplateValidatesAndImportsAUserWithItsGroupRole()
        {
            // The untouched template has one sample row, so validation must give exactly one
            // result with no errors.
            var result = Assert.Single(await Validate<UserRecord>(await Template<UserRecord>()));
            Assert.Empty(Errors(result));

            var imported = await _s.ImportExport.ImportRecords(new List<UserRecord> { result.ImportObject }, StandIns.TenantId);

            Assert.Equal("John (English) Doe (English)  successfully imported", Assert.Single(imported.Messages).Message);
            var user = await _s.Users.GetUserByEmail("john.doe@example.com");
            // OrgRef1 resolves to Child, and the role reference Student resolves to the Student
            // role. The group column's role resolves to the same role.
            Assert.Equal((_s.Child.OrganisationId, _s.Student.RoleId), (user.OrganisationId, user.RoleId));
            var group = Assert.Single(user.Groups);
            Assert.Equal((_s.GroupId, _s.Student.RoleId), (group.GroupId, group.GroupRoleId));
            // A new user gives exactly one reporting call, and it is the create procedure.
            Assert.Equal("sp_UserCreate", Assert.Single(_s.Reporting.Calls).StoredProcedure);
        }

        [Fact]
        public async Task TheFilledGroupsTemplateValidatesAndImportsAGroup()
        {
            var result = Assert.Single(await Validate<GroupRecord>(await Template<GroupRecord>()));
            Assert.Empty(Errors(result));

            var imported = await _s.ImportExport.ImportRecords(new List<GroupRecord> { result.ImportObject }, StandIns.TenantId);

            Assert.Equal("Example Group (English) successfully imported", Assert.Single(imported.Messages).Message);
            // The created group is read back through the group service by the id found in
            // ImportedObjects.
            var group = await _s.Groups.GetGroupById(((Group)Assert.Single(imported.ImportedObjects)).GroupId);
            Assert.Equal((_s.Child.OrganisationId, _s.GroupTypeId), (group.OrganisationId, group.GroupTypeId));
            Assert.Equal("sp_GroupCreate", Assert.Single(_s.Reporting.Calls).StoredProcedure);
        }

        [Fact]
        public async Task HeadersThatDoNotMatchGiveTheOneHeaderError()
        {
            // Changing one header cell is enough to turn the whole sheet into a single result
            // carrying only the header error.
            var workbook = Edit(await Template<UserRecord>(), sheet => sheet.Cell(1, 1).Value = "Identifier");

            Assert.Equal(new[] { "The Excel spreadsheet headers do not match the expected format." },
                Errors(Assert.Single(await Validate<UserRecord>(workbook))));
        }

        [Fact]
        public async Task EachFaultyCellGivesItsError()
        {
            // The columns follow the header row. Column 7 is OrgReference, 8 is OrganisationRole,
            // 10 is GroupReference1, 11 is GroupRole1, 2 is FirstName(English) and 6 is Email.
            var faults = new (int Column, string Value, string Error)[]
            {
                (7, "Unknown", "No organisation can be found with this reference."),
                (8, "Unknown", "The role 'Unknown' does not exist in the organisation."),
                (10, "Unknown", "Group with reference Unknown doesn't exist."),
                (11, "Unknown", "Role with reference Unknown doesn't exist or doesn't belong to the user's organisation."),
                (2, "", "FirstName is required for language: English"),
                (6, "not-an-email", "The Email field is not a valid e-mail address.")
            };
            var users = Edit(await Template<UserRecord>(), sheet =>
            {
                // Copies the valid sample row into rows 3 to 7, so rows 2 to 7 hold six equal
                // rows, one per fault.
                for (var i = 1; i < faults.Length; i++) sheet.Row(2).CopyTo(sheet.Row(i + 2));
                // Fault i goes into row i + 2. For example, fault 0 puts Unknown in column 7 of
                // row 2, and fault 4 empties the English first name in row 6.
                for (var i = 0; i < faults.Length; i++) sheet.Cell(i + 2, faults[i].Column).Value = faults[i].Value;
            });
            // Column 8 of the group sheet is GroupTypeName.
            var groups = Edit(await Template<GroupRecord>(), sheet => sheet.Cell(2, 8).Value = "Unknown");

            // Results come back in row order, and each must carry exactly one error, its own. A
            // fault in one cell therefore must not set off other checks.
            Assert.Equal(faults.Select(f => f.Error), (await Validate<UserRecord>(users)).Select(r => Assert.Single(Errors(r))));
            Assert.Equal(new[] { "No group type with this name" }, Errors(Assert.Single(await Validate<GroupRecord>(groups))));
        }

        [Fact]
        public async Task AnExistingUserIsFoundByEmailOrIdentifierAndImportingUpdatesThatUser()
        {
            // Row 2 finds the user by an email that StandIns gives it. Row 3, a copy of the sample
            // row, finds the user by its id written as the identifier.
            var workbook = Edit(await Template<UserRecord>(), sheet =>
            {
                sheet.Row(2).CopyTo(sheet.Row(3));
                sheet.Cell(2, 6).Value = "existing@example.com";
                sheet.Cell(3, 1).Value = _s.UserId.ToString();
            });

            var results = await Validate<UserRecord>(workbook);

            Assert.Equal(new[] { "A user with this email exists. This will update the existing user.",
                "A user with this identifier exists. This will update the existing user." },
                results.Select(r => Assert.Single(r.Messages, m => m.MessageType == "Information").Message));
            // Both rows resolve to the same existing user, so an import would update that user
            // rather than create one.
            Assert.All(results, r => Assert.Equal(_s.UserId, r.ImportObject.UserId));

            // Only the first row is imported. It overwrites the user's names and groups with the
            // sample row's values.
            await _s.ImportExport.ImportRecords(new List<UserRecord> { results[0].ImportObject }, StandIns.TenantId);

            var user = await _s.Users.GetUserById(_s.UserId);
            Assert.Equal("John (English)", user.FirstName["English"]);
            Assert.Equal(_s.GroupId, Assert.Single(user.Groups).GroupId);
            Assert.Equal("sp_UserUpdate", Assert.Single(_s.Reporting.Calls).StoredProcedure);
        }

        [Fact]
        public async Task ExportedUsersComeBackInTheTemplatesColumnsAndValidateAgainBesideTheInvalidOnes()
        {
            var template = await Template<UserRecord>();
            // Importing the sample user first means the export holds two valid users.
            await _s.ImportExport.ImportRecords(new List<UserRecord> { Assert.Single(await Validate<UserRecord>(template)).ImportObject }, StandIns.TenantId);
            // This user is added straight to the database, skipping validation. Its bad email must
            // come back in the invalid list and not in the sheet.
            _s.Database.AddUser(new User
            {
                UserId = Guid.NewGuid(), OrganisationId = _s.Child.OrganisationId, RoleId = _s.Student.RoleId, Email = "not-an-email",
                FirstName = new TranslatedProperty { ["English"] = "Bad" }, LastName = new TranslatedProperty { ["English"] = "Email" }
            });

            var (workbook, invalid) = await _s.ImportExport.ExportRecords<UserRecord>(Guid.Parse(StandIns.TenantId));

            Assert.Equal("not-an-email", Assert.Single(invalid).ImportObject.Email);
            Assert.Equal(Row(template, 1), Row(workbook, 1));
            var again = await Validate<UserRecord>(workbook);
            // The sheet holds only the valid users, in the database's order: the seeded user
            // first, then the imported one.
            Assert.Equal(new[] { "existing@example.com", "john.doe@example.com" }, again.Select(r => r.ImportObject.Email));
            Assert.All(again, r => Assert.Empty(Errors(r)));
        }

        [Fact]
        public async Task ExportedGroupsComeBackInTheTemplatesColumnsAndValidateAgain()
        {
            // Only the group seeded by StandIns exists, and it exports with no invalid records.
            var (workbook, invalid) = await _s.ImportExport.ExportRecords<GroupRecord>(Guid.Parse(StandIns.TenantId));

            Assert.Empty(invalid);
            Assert.Equal(Row(await Template<GroupRecord>(), 1), Row(workbook, 1));
            Assert.Empty(Errors(Assert.Single(await Validate<GroupRecord>(workbook))));
        }
    }
}
