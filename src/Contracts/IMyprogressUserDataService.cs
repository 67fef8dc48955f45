/*
 * Passes organisation changes on to another store: create under a parent id, update, and delete
 * the organisation's group, each for one tenant.
 */
using Administration.Data.Models.Structure;
using System;
using System.Threading.Tasks;

namespace Administration.Data.Contracts
{
    public interface IMyprogressUserDataService
    {
        Task CreateOrganisation(Guid organisationId, Guid parentId, Organisation organisation, string tenantId);
        Task UpdateOrganisation(Guid organisationId, Organisation organisation, string tenantId);
        Task DeleteOrganisationGroup(Guid organisationId, string tenantId);
    }
}
