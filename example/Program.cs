// A caller of Administration.Data: it builds the real services on the stand-ins of stubs/ (no SQL Server,
// reporting DW or MyProgress runs here), seeds the administration database, and calls the services.
using Administration.Data;
using Administration.Data.Models.DTO;
using Administration.Data.Models.Structure;
using Administration.Data.Services;
using Administration.Data.Stubs;
using Microsoft.Extensions.Logging;
using Synemex.Tenant.Core.Models;
using System.Text.Json;

// The tenant id is kept as text for the services but parsed back to a Guid for the tenant
// languages and the export, so it must stay in Guid form.
var tenantId = Guid.NewGuid().ToString();
// Web defaults give camelCase names and case-insensitive reading; this single options instance is
// shared by every service and the database, so they all read and write the same JSON naming.
var json = new JsonSerializerOptions(JsonSerializerDefaults.Web);
using var logging = LoggerFactory.Create(builder => builder.AddConsole());

// This one object is the connection provider of every service and is passed twice each to the
// organisation and role services.
var database = new InMemoryAdministrationDatabase(json);
// The group and user services call this after each create or update, with the row read back from
// the database.
var reporting = new RecordingReportingDataService(logging.CreateLogger<ReportingDataService>(), json);
var organisations = new OrganisationDataService(database, database, json, logging.CreateLogger<OrganisationDataService>(),
    new InMemoryMyprogressUserDataService(), reporting);
var roles = new RoleDataService(database, json, logging.CreateLogger<RoleDataService>(), database);
var users = new UserDataService(database, json, reporting);
var groups = new GroupDataService(database, json, reporting);
var tenants = new InMemoryTenantDataService();
// Template, validation, import and export all go through this service, which receives every other
// service.
var importExport = new ImportExportService(database, json, organisations, new GroupTypeDataService(database), groups, users, roles,
    tenants, new EFCoreODataProvider(), logging.CreateLogger<ImportExportService>());

// The single default language is "English", the same key the role and group names below are
// indexed by.
tenants.SetTenantLanguages(Guid.Parse(tenantId), new List<LocalizationModel> { new LocalizationModel { Name = "English", Default = true } });

// The root is seeded straight into the database, since CreateChildOrganisation needs an existing
// parent id.
var root = new Organisation { OrganisationId = Guid.NewGuid(), Name = "Example school", Reference = "ROOT" };
database.AddOrganisation(root, tenantId);
database.AddRole(root.OrganisationId, new Role { RoleId = Guid.NewGuid(), Reference = "Admin", Name = new TranslatedProperty { ["English"] = "Administrator" } });

var created = await organisations.CreateChildOrganisation(root.OrganisationId,
    new Organisation { Name = "Year 7", Reference = "OrgRef1", Description = "The first year" }, tenantId);
database.AddRole(created.OrganisationId, new Role { RoleId = Guid.NewGuid(), Reference = "Student", Name = new TranslatedProperty { ["English"] = "Student" } });

var organisation = await organisations.GetOrganisationByIdAsync(created.OrganisationId);
Console.WriteLine($"Created organisation {organisation.Name} ({organisation.Reference}), id {organisation.OrganisationId}");
foreach (var role in await roles.GetRoles(organisation.OrganisationId))
{
    Console.WriteLine($"  can use role {role.Reference}: {role.Name["English"]}");
}

// The users' import template names OrgRef1, the role Student and the group GroupRef1.
database.AddGroup(new Group { GroupId = Guid.NewGuid(), OrganisationId = created.OrganisationId, Name = new TranslatedProperty { ["English"] = "Group 1" } }, "GroupRef1");
// The first command-line argument names the output folder; with none, the temp folder is used.
var folder = args.Length > 0 ? args[0] : Path.GetTempPath();
var templatePath = Path.Combine(folder, "users-import-template.xlsx");
await File.WriteAllBytesAsync(templatePath, await importExport.GenerateImportTemplate<UserRecord>(tenantId));
Console.WriteLine($"Wrote {templatePath}");

using (var template = File.OpenRead(templatePath))
{
    // The template just written is read back and validated; every message of every row is printed,
    // whatever its type.
    var validation = await importExport.ValidateImportRecordsFromStream<UserRecord>(template, tenantId);
    foreach (var message in validation.SelectMany(result => result.Messages))
    {
        Console.WriteLine($"  validation {message.MessageType}: {message.Message}");
    }

    // Only rows whose messages include no "Error" reach the import; rows with warnings alone still
    // go through.
    var imported = await importExport.ImportRecords(validation.Where(result => result.IsValid).Select(result => result.ImportObject).ToList(), tenantId);
    foreach (var message in imported.Messages)
    {
        Console.WriteLine($"  import {message.MessageType}: {message.Message}");
    }
}

// The export takes the tenant as a Guid and returns the file bytes with the failing results, which
// the printed line reports as left out of the file.
var (export, invalid) = await importExport.ExportRecords<UserRecord>(Guid.Parse(tenantId));
var exportPath = Path.Combine(folder, "users-export.xlsx");
await File.WriteAllBytesAsync(exportPath, export);
Console.WriteLine($"Wrote {exportPath}: the users, {invalid.Count} invalid left out");
