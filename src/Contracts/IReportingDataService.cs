/*
 * Mirrors structure writes into a reporting store. The group and user services call CreateGroup,
 * CreateUser and UpdateUser with the record they have just read back from the administration
 * database, so the reporting copy gets the stored values rather than the caller's model.
 */
using Administration.Data.Models.Structure;
using System;
using System.Threading.Tasks;

namespace Administration.Data.Contracts
{
    public interface IReportingDataService
    {
        Task<Organisation> CreateChildOrganisation(Guid parentId, Organisation org, string tenantId);
        Task<Group> CreateGroup(Group gr, string tenantId);
        Task<User> CreateUser(User u, string tenantId);
        Task DeleteGroup(Guid groupId, string tenantId);
        Task DeleteOrganisationById(Guid organisationId, string tenantId);
        Task DeleteUser(Guid userId, string tenantId);
        Task<Group> UpdateGroup(Guid groupId, Group gr, string tenantId);
        Task<Organisation> UpdateOrganisationAsync(Guid organisationId, Organisation org, string tenantId);
        Task<User> UpdateUser(Guid userId, User u, string tenantId);
    }
}
