// Stand-in for MyProgress, the other system that is told of organisation changes and does not run
// here: it keeps the organisations it is told of, and forgets a deleted one.
using Administration.Data.Contracts;
using Administration.Data.Models.Structure;
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace Administration.Data.Stubs
{
    public class InMemoryMyprogressUserDataService : IMyprogressUserDataService
    {
        public ConcurrentDictionary<Guid, Organisation> Organisations { get; } = new();

        public Task CreateOrganisation(Guid organisationId, Guid parentId, Organisation organisation, string tenantId)
        {
            Organisations[organisationId] = organisation;
            return Task.CompletedTask;
        }

        public Task UpdateOrganisation(Guid organisationId, Organisation organisation, string tenantId)
        {
            Organisations[organisationId] = organisation;
            return Task.CompletedTask;
        }

        public Task DeleteOrganisationGroup(Guid organisationId, string tenantId)
        {
            Organisations.TryRemove(organisationId, out _);
            return Task.CompletedTask;
        }
    }
}
