/*
 * Tests the organisation data service against the in-memory database, the MyProgress service that
 * keeps the organisations it is told of, and the recorded reporting calls. Each test gets a fresh
 * StandIns seeded with four organisations. The tests check that a create, update or delete reaches
 * all three. They also check that every lookup finds Child by each of its keys and gives null, or
 * Guid.Empty, for an unknown one.
 */
using Administration.Data.Models.Structure;

namespace Administration.Data.Tests
{
    public class OrganisationDataServiceTests
    {
        private readonly StandIns _s = new();

        [Fact]
        public async Task CreateChildOrganisationStoresItAndTellsMyprogressAndTheReportingDw()
        {
            // a description longer than one row of a FOR JSON result
            var model = new Organisation { Name = "New", Reference = "NEW", Description = new string('d', 3000) };

            // The new organisation is created under Root.
            var created = await _s.Organisations.CreateChildOrganisation(_s.Root.OrganisationId, model, StandIns.TenantId);

            Assert.NotEqual(Guid.Empty, created.OrganisationId);
            // The 3000-character description makes the FOR JSON text longer than one
            // 2033-character row. The description read back only matches if ReadJson joins both
            // rows in order.
            Assert.Equal(model.Description, (await _s.Organisations.GetOrganisationByIdAsync(created.OrganisationId)).Description);
            // The assertion is on the same instance, so MyProgress is handed the model object
            // passed to the service, not a copy.
            Assert.Same(model, _s.Myprogress.Organisations[created.OrganisationId]);
            var call = Assert.Single(_s.Reporting.Calls);
            Assert.Equal("sp_OrganisationCreate", call.StoredProcedure);
            // The reporting call carries the parent's id as parentId.
            Assert.Equal(_s.Root.OrganisationId, call.Parameters.Single(p => p.ParameterName == "parentId").Value);
        }

        [Fact]
        public async Task UpdateOrganisationReachesTheReportingDwOnlyWithATenant()
        {
            var id = _s.Child.OrganisationId;

            // With a tenant, the update reaches both the reporting service and MyProgress.
            var updated = await _s.Organisations.UpdateOrganisationAsync(id, new Organisation { Name = "Renamed" }, StandIns.TenantId);
            Assert.Equal("Renamed", updated.Name);
            Assert.Equal("sp_OrganisationUpdate", Assert.Single(_s.Reporting.Calls).StoredProcedure);
            Assert.Equal("Renamed", _s.Myprogress.Organisations[id].Name);

            await _s.Organisations.UpdateOrganisationAsync(id, new Organisation { Name = "Again" }, null);
            // With a null tenant, no second reporting call is recorded, yet MyProgress is still
            // told.
            Assert.Single(_s.Reporting.Calls);
            Assert.Equal("Again", _s.Myprogress.Organisations[id].Name);

            // The synchronous UpdateOrganisation also stores the change, as the read after it
            // shows.
            Assert.Equal("Sync", _s.Organisations.UpdateOrganisation(id, new Organisation { Name = "Sync" }).Name);
            Assert.Equal("Sync", (await _s.Organisations.GetOrganisationByIdAsync(id)).Name);
        }

        [Fact]
        public async Task DeleteOrganisationRemovesItAndTellsMyprogressAndTheReportingDw()
        {
            var id = _s.Sibling.OrganisationId;
            // Sibling is put into MyProgress first, so an empty dictionary afterwards shows that
            // the delete reached MyProgress.
            _s.Myprogress.Organisations[id] = _s.Sibling;

            await _s.Organisations.DeleteOrganisationById(id, StandIns.TenantId);

            Assert.False(await _s.Organisations.OrganisationExists(id));
            Assert.Empty(_s.Myprogress.Organisations);
            Assert.Equal("sp_OrganisationDelete", Assert.Single(_s.Reporting.Calls).StoredProcedure);
        }

        [Fact]
        public async Task LookupsFindTheOrganisationAndNothingForAnUnknownValue()
        {
            var service = _s.Organisations;
            var id = _s.Child.OrganisationId;
            var tenantId = StandIns.TenantId;

            // All four seeded organisations are returned.
            Assert.Equal(4, (await service.GetOrganisations()).Count);
            Assert.Equal("Child", (await service.GetOrganisationByIdAsync(id)).Name);
            Assert.Equal("Child", service.GetOrganisationById(id).Name);
            Assert.Equal(id, (await service.GetOrganisationByReferenceAsync("OrgRef1")).OrganisationId);
            Assert.Equal(id, (await service.GetOrganisationByUserId(_s.UserId)).OrganisationId);
            Assert.Equal(id, (await service.GetOrganisationByNameAndTenant("Child", tenantId)).OrganisationId);
            // Part of Child's description is enough to find it.
            Assert.Equal(id, (await service.GetOrganisationByDescriptionAndTenant("child org", tenantId)).OrganisationId);
            Assert.Equal(id, await service.GetOrganisationIdByReferenceAsync("OrgRef1"));
            // The id lookup by reference also accepts Child's SystemId.
            Assert.Equal(id, await service.GetOrganisationIdByReferenceAsync("SYS-CHILD"));
            Assert.Equal(id, await service.GetOrganisationIdByUserId(_s.UserId));
            Assert.True(await service.ReferenceExists("OrgRef1"));
            Assert.True(await service.OrganisationExists(id));

            Assert.Null(await service.GetOrganisationByIdAsync(Guid.NewGuid()));
            Assert.Null(service.GetOrganisationById(Guid.NewGuid()));
            Assert.Null(await service.GetOrganisationByReferenceAsync("unknown"));
            Assert.Null(await service.GetOrganisationByUserId(Guid.NewGuid()));
            // A name only matches within the given tenant, so an unknown tenant finds nothing.
            Assert.Null(await service.GetOrganisationByNameAndTenant("Child", Guid.NewGuid().ToString()));
            Assert.Null(await service.GetOrganisationByDescriptionAndTenant("unknown", tenantId));
            Assert.Null(await service.GetOrganisationIdByReferenceAsync("unknown"));
            // Unlike the other lookups, the id lookup by user gives Guid.Empty, not null, for an
            // unknown user.
            Assert.Equal(Guid.Empty, await service.GetOrganisationIdByUserId(Guid.NewGuid()));
            Assert.False(await service.ReferenceExists("unknown"));

            // a second organisation of that name and description in the tenant: one of them is found
            _s.Database.AddOrganisation(new Organisation { OrganisationId = Guid.NewGuid(), Name = "Child", Description = "Another child org" }, tenantId, _s.Root.OrganisationId);
            // Both organisations are named Child and both descriptions contain the search text, so
            // these assertions hold whichever organisation comes back.
            Assert.Equal("Child", (await service.GetOrganisationByNameAndTenant("Child", tenantId)).Name);
            Assert.Equal("Child", (await service.GetOrganisationByDescriptionAndTenant("child org", tenantId)).Name);
        }
    }
}
