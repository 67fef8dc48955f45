/*
 * Reads roles through connection providers, returning either all rows of vw_Role_Get or only the
 * roles whose organisation hierarchy covers a given organisation. Both queries end in FOR JSON
 * PATH, so the result comes back as JSON text rather than rows. GetAllRolesNonHierarchy runs the
 * same unfiltered query as GetAllRoles, but through the second, separately injected provider.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Administration.Data.Providers;
using System;
using Administration.Data.Contracts;
using Administration.Data.Models.Structure;
using System.Text.Json;
using Administration.Data.ResultModels.Extensions;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;


namespace Administration.Data.Services
{
    public class RoleDataService : IRoleDataService
    {
        private readonly NoHierachyRLSConnectionProvider _noHierachyConnectionProvider;
        private readonly IConnectionProvider _connectionProvider;
        private readonly JsonSerializerOptions _jsonSerializerOptions;
        private readonly ILogger _logger;

        private const string GetAllRolesSQL = @"
select vwRg.* 
from [dbo].[vw_Role_Get] as vwRg
FOR JSON PATH
";

        /// <summary>
        /// Keeps roles whose OrganisationHierarchy is the given organisation's node or one of its
        /// ancestors, because IsDescendantOf counts a node as its own descendant. For example, for
        /// an organisation at /1/3/, roles at /, /1/ and /1/3/ match, but a role at /1/4/ does not.
        /// </summary>
        private const string GetRolesSQL = @"
select vwRg.* 
from [dbo].[vw_Role_Get] as vwRg
inner join [dbo].[Organisations] as o on o.[OrganisationHierarchy].IsDescendantOf(vwRg.[OrganisationHierarchy])=1 and o.OrganisationId = @organisationId
FOR JSON PATH
";
        public RoleDataService(IConnectionProvider connectionProvider, JsonSerializerOptions jsonSerializerOptions, ILogger<RoleDataService> log,
            NoHierachyRLSConnectionProvider noHierachyConnectionProvider)

        {
            _connectionProvider = connectionProvider;
            _jsonSerializerOptions = jsonSerializerOptions;
            _logger = log;
            _noHierachyConnectionProvider = noHierachyConnectionProvider;
        }

        public async Task<List<Role>> GetAllRoles()
        {
            return await _connectionProvider.ExecuteListQueryAsync<Role>(GetAllRolesSQL);

        }
        public async Task<List<Role>> GetRoles(Guid organisationId)
        {
            return await _connectionProvider.ExecuteListQueryAsync<Role>(GetRolesSQL,
                new SqlParameter[] {
                   new SqlParameter ("organisationId",organisationId)
               });

        }
        public async Task<List<Role>> GetAllRolesNonHierarchy()
        {
            // The SQL is the same as in GetAllRoles; the only difference is the provider the query
            // runs through.
            return await _noHierachyConnectionProvider.ExecuteListQueryAsync<Role>(GetAllRolesSQL);

        }
    }
}
