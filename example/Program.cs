// A caller of Administration.Data: it builds the real services on the stand-ins of stubs/ (no SQL Server,
// reporting DW or MyProgress runs here), seeds the administration database, and calls the services.
using Administration.Data.Models.Structure;
using Administration.Data.Services;
using Administration.Data.Stubs;
using Microsoft.Extensions.Logging;
using System.Text.Json;

var tenantId = Guid.NewGuid().ToString();
var json = new JsonSerializerOptions(JsonSerializerDefaults.Web);
using var logging = LoggerFactory.Create(builder => builder.AddConsole());

var database = new InMemoryAdministrationDatabase(json);
var reporting = new RecordingReportingDataService(logging.CreateLogger<ReportingDataService>(), json);
var organisations = new OrganisationDataService(database, database, json, logging.CreateLogger<OrganisationDataService>(),
    new InMemoryMyprogressUserDataService(), reporting);
var roles = new RoleDataService(database, json, logging.CreateLogger<RoleDataService>(), database);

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
