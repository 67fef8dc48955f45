/*
 * Reads group types through a single FOR JSON query. The join keeps a group type when the given
 * organisation's hierarchyid IsDescendantOf the group type's hierarchyid, and IsDescendantOf
 * counts a node as a descendant of itself. Example: for an organisation under a root, a type
 * defined at the root and one at the organisation both match, while a type defined at a sibling
 * does not.
 */
using Administration.Data.Contracts;
using Administration.Data.Models.Structure;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Administration.Data.Services
{
    public class GroupTypeDataService : IGroupTypeDataService
    {
        private readonly IConnectionProvider _connectionProvider;

        // An organisation's own group types and its ancestors'.
        private const string GetGroupTypesSQL = @"
select vwGt.* 
from [dbo].[vw_GroupType_Get] as vwGt
inner join [dbo].[Organisations] as o on o.[OrganisationHierarchy].IsDescendantOf(vwGt.[OrganisationHierarchy])=1 and o.OrganisationId = @organisationId
FOR JSON PATH
";

        public GroupTypeDataService(IConnectionProvider connectionProvider)
        {
            _connectionProvider = connectionProvider;
        }

        public async Task<List<GroupType>> GetGroupTypes(Guid organisationId)
        {
            // An unknown organisation id matches no rows; in ConnectionProvider, ReadJson then
            // yields null and the provider returns an empty list.
            return await _connectionProvider.ExecuteListQueryAsync<GroupType>(GetGroupTypesSQL,
                new SqlParameter[] {
                   new SqlParameter ("organisationId",organisationId)
               });
        }
    }
}
