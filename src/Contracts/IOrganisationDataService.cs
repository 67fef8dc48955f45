/*
 * Reads and writes organisations. They can be looked up by id, reference, user, name or
 * description, created as a child of a parent, updated or deleted. Writes that take a tenantId
 * also carry the tenant, and OrganisationDataService receives a reporting service and a second
 * organisation service alongside its connection provider.
 */
using Administration.Data.Models.Structure;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Administration.Data.Contracts
{
    public interface IOrganisationDataService
    {
        Task<Organisation> CreateChildOrganisation(Guid parentId, Organisation model, string tenantId);
        Task DeleteOrganisationById(Guid id, string tenantId);
        Task<List<Organisation>> GetOrganisations();
        Task<Organisation> GetOrganisationByIdAsync(Guid id);
        Task<Organisation> GetOrganisationByReferenceAsync(string reference);
        /// <summary>
        /// The id comes back as Guid?, so the result can be null, unlike GetOrganisationIdByUserId,
        /// which returns a plain Guid.
        /// </summary>
        Task<Guid?> GetOrganisationIdByReferenceAsync(string reference);
        Organisation GetOrganisationById(Guid id);
        Task<Organisation> UpdateOrganisationAsync(Guid id, Organisation model, string tenantId);
        /// <summary>
        /// Unlike UpdateOrganisationAsync, this synchronous update takes no tenantId.
        /// </summary>
        Organisation UpdateOrganisation(Guid id, Organisation model);
        Task<Organisation> GetOrganisationByUserId(Guid userId);
        Task<Guid> GetOrganisationIdByUserId(Guid userId);
        Task<bool> OrganisationExists(Guid id);
        Task<bool> ReferenceExists(string reference);
        Task<Organisation> GetOrganisationByNameAndTenant(string name, string tenantId);
        Task<Organisation> GetOrganisationByDescriptionAndTenant(string description, string tenantId);
    }
}
