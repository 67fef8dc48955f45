/*
 * Role lists: every role, one organisation's roles, and every role without hierarchy. The example
 * prints GetRoles for one organisation by each role's English name.
 */
using Administration.Data.Models.Structure;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Administration.Data.Contracts
{
    public interface IRoleDataService
    {
        Task<List<Role>> GetAllRoles();
        Task<List<Role>> GetRoles(Guid organisationId);
        Task<List<Role>> GetAllRolesNonHierarchy();
    }
}
