using Administration.Data.Models.DTO;
using Administration.Data.Services;
using Administration.Data.Stubs;
using ClosedXML.Excel;
using Microsoft.Extensions.Logging.Abstractions;
using Synemex.Tenant.Core.Models;
using System.Text.Json;

namespace Administration.Data.Tests
{
    public class ImportExportServiceTests
    {
        private static readonly string TenantId = Guid.NewGuid().ToString();
        private readonly ImportExportService _service;

        public ImportExportServiceTests()
        {
            var tenants = new InMemoryTenantDataService();
            tenants.SetTenantLanguages(Guid.Parse(TenantId), new List<LocalizationModel>
            {
                new LocalizationModel { Name = "English", Default = true },
                new LocalizationModel { Name = "French" }
            });
            _service = new ImportExportService(null, new JsonSerializerOptions(JsonSerializerDefaults.Web),
                null, null, null, null, null, tenants, null, NullLogger<ImportExportService>.Instance);
        }

        private static List<string> Row(byte[] workbook, int row)
        {
            using var book = new XLWorkbook(new MemoryStream(workbook));
            return book.Worksheet(1).Row(row).CellsUsed().Select(c => c.GetString()).ToList();
        }

        [Fact]
        public async Task UsersTemplateHasEachTranslatedColumnPerLanguageThenAGroupAndASampleRow()
        {
            var template = await _service.GenerateImportTemplate<UserRecord>(TenantId);

            Assert.Equal(new[] { "UserIdentifier", "FirstName(English)", "FirstName(French)", "LastName(English)", "LastName(French)",
                "Email", "OrgReference", "OrganisationRole", "ExternalIdentifier", "GroupReference1", "GroupRole1" }, Row(template, 1));
            Assert.Equal(new[] { "JohnDoe123", "John (English)", "John (French)", "Doe (English)", "Doe (French)",
                "john.doe@example.com", "OrgRef1", "Student", "ExtId123", "GroupRef1", "Student" }, Row(template, 2));
        }

        [Fact]
        public async Task GroupsTemplateHasEachTranslatedColumnPerLanguageAndASampleRow()
        {
            var template = await _service.GenerateImportTemplate<GroupRecord>(TenantId);

            Assert.Equal(new[] { "Name(English)", "Name(French)", "Description(English)", "Description(French)",
                "StartDate", "EndDate", "OrgReference", "GroupTypeName" }, Row(template, 1));
            Assert.Equal(new[] { "Example Group (English)", "Example Group (French)", "This is an example group (English)",
                "This is an example group (French)", DateTimeOffset.Now.AddDays(7).ToString("yyyy-MM-dd"),
                DateTimeOffset.Now.AddDays(30).ToString("yyyy-MM-dd"), "OrgRef1", "group" }, Row(template, 2));
        }
    }
}
