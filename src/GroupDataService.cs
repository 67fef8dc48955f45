/*
 * Reads and creates groups through IConnectionProvider. Reads are SQL texts whose rows the
 * provider turns into JSON objects or a single id. Creation sends the whole group as one JSON text
 * to a stored procedure, reads the stored row back by the returned id and only then gives that
 * copy to the reporting service. The reporting store is therefore touched only after the
 * administration database has accepted the group, and it receives the database's values.
 */
using Administration.Data.Contracts;
using Administration.Data.Models.DTO;
using Administration.Data.Models.Structure;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;

namespace Administration.Data.Services
{
    public class GroupDataService : IGroupDataService
    {
        private readonly IConnectionProvider _connectionProvider;
        private readonly JsonSerializerOptions _jsonSerializerOptions;
        private readonly IReportingDataService _repoReportingDataService;

        /// <summary>
        /// The procedure takes the group as a single JSON parameter and returns the new id as the
        /// first column of its first row.
        /// </summary>
        private const string GroupCreateSP = "sp_GroupCreate";

        public GroupDataService(
            IConnectionProvider connectionProvider,
            JsonSerializerOptions jsonSerializerOptions,
            IReportingDataService reportingDataService
        )
        {
            _connectionProvider = connectionProvider;
            _jsonSerializerOptions = jsonSerializerOptions;
            _repoReportingDataService = reportingDataService;
        }

        /// <summary>
        /// FOR JSON PATH yields an array, which ExecuteListQueryAsync reads as
        /// List&lt;GroupRecord&gt;; no rows gives an empty list.
        /// </summary>
        private const string GetGroupsForExport = @"
select * 
from [dbo].[vw_GroupExport_Get]
FOR JSON PATH
";

        public async Task<List<GroupRecord>> GetGroupsForBulkExport()
        {
            return await _connectionProvider.ExecuteListQueryAsync<GroupRecord>(GetGroupsForExport);
        }

        /// <summary>
        /// With top 1, a reference shared by several groups still returns one id, with no order by
        /// to choose which; no match gives no rows, which Scalar turns into null.
        /// </summary>
        private const string GetGroupIdByReference = @"
select top 1 [GroupId]
from [dbo].[Groups]
where [Reference] = @GroupReference
";

        public async Task<Guid?> GetGroupIdByReferenceAsync(string reference)
        {
            return await _connectionProvider.ExecuteScalarAsync<Guid?>(GetGroupIdByReference, new SqlParameter[] {
                new SqlParameter("groupReference", reference)
            });
        }

        /// <summary>
        /// WITHOUT_ARRAY_WRAPPER yields one JSON object rather than an array, so
        /// ExecuteQueryAsync&lt;Group&gt; reads a single group; an unknown id gives no rows and a
        /// null result.
        /// </summary>
        private const string GetGroupByGroupId = @"
select * 
from [dbo].[vw_Group_Get]
where groupId = @GroupId
FOR JSON PATH, WITHOUT_ARRAY_WRAPPER
";

        public async Task<Group> GetGroupById(Guid groupId)
        {
            return await _connectionProvider.ExecuteQueryAsync<Group>(GetGroupByGroupId, new SqlParameter[] {
                new SqlParameter("groupId", groupId)
            });
        }

        public async Task<Group> CreateGroup(Group model, string tenantId)
        {
            // Serialized with the options shared by every service, so the JSON sent here uses the
            // same naming as the JSON read back.
            var groupData = JsonSerializer.Serialize(model, _jsonSerializerOptions);
            // Read as Guid? so that both no row and a NULL value become null instead of throwing
            // on the cast.
            var groupId = await _connectionProvider.ExecuteScalarStoredProcedureAsync<Guid?>(GroupCreateSP, new SqlParameter[] {
                new SqlParameter("group", groupData)
            });

            // With no id, the method returns null and the reporting service is not called.
            if (groupId != null)
            {
                // The caller's model is replaced by the stored row, so the returned group and the
                // reporting copy carry any values the procedure filled in.
                model = await GetGroupById((Guid)groupId);
                await _repoReportingDataService.CreateGroup(model, tenantId);

                return model;
            }

            return null;
        }
    }
}
