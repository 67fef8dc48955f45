using Administration.Data.Models.Options;
using Administration.Data.Models.Structure;
using Administration.Data.Services;
using Administration.Data.Stubs;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using System.Text.Json;

namespace Administration.Data.Tests
{
    public class ReportingDataServiceTests
    {
        [Fact]
        public async Task EachCallSendsItsProcedureWithItsParameters()
        {
            var dw = new RecordingReportingDataService(NullLogger<ReportingDataService>.Instance, StandIns.Json);
            var id = Guid.NewGuid();
            var organisation = new Organisation { Name = "O" };
            var user = new User { Email = "u@example.com" };
            var group = new Group { GroupId = id };

            await dw.CreateChildOrganisation(id, organisation, "t");
            await dw.UpdateOrganisationAsync(id, organisation, "t");
            await dw.DeleteOrganisationById(id, "t");
            await dw.CreateUser(user, "t");
            await dw.UpdateUser(id, user, "t");
            await dw.DeleteUser(id, "t");
            await dw.CreateGroup(group, "t");
            await dw.UpdateGroup(id, group, "t");
            await dw.DeleteGroup(id, "t");

            // Each call becomes its procedure name followed by its parameter names, so both order
            // and names are checked, and organisation creation is the only call expected without a
            // tenantId.
            Assert.Equal(new[]
            {
                "sp_OrganisationCreate parentId organisation", "sp_OrganisationUpdate organisationId organisation tenantId",
                "sp_OrganisationDelete organisationId tenantId", "sp_UserCreate user tenantId", "sp_UserUpdate userId user tenantId",
                "sp_UserDelete userId tenantId", "sp_GroupCreate group tenantId", "sp_GroupUpdate groupId group tenantId",
                "sp_GroupDelete groupId tenantId"
            }, dw.Calls.Select(c => string.Join(" ", c.Parameters.Select(p => p.ParameterName).Prepend(c.StoredProcedure))));
            // Every parameter value is matched by its name: tenantId must be the passed tenant,
            // model parameters must be JSON made with the same options, and any other parameter
            // must be the single Guid used for every call.
            Assert.All(dw.Calls.SelectMany(c => c.Parameters), p => Assert.Equal(p.ParameterName switch
            {
                "tenantId" => "t",
                "organisation" => JsonSerializer.Serialize(organisation, StandIns.Json),
                "user" => JsonSerializer.Serialize(user, StandIns.Json),
                "group" => JsonSerializer.Serialize(group, StandIns.Json),
                _ => id
            }, p.Value));
        }

        [Fact]
        public async Task AFailingDwIsLoggedAndTheCallStillReturnsItsModel()
        {
            var log = new ListLogger<ReportingDataService>();
            // The test relies on default connection string options to make the warehouse call
            // fail, which exercises the logging path.
            var dw = new ReportingDataService(Options.Create(new DynamicConnectionStringOptions()), log, StandIns.Json);
            var user = new User { UserId = Guid.NewGuid() };

            Assert.Same(user, await dw.CreateUser(user, "t"));
            // Exactly one message is expected, and it must contain the user's id.
            Assert.Contains(user.UserId.ToString(), Assert.Single(log.Messages));
        }
    }
}
