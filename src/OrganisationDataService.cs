/*
 * Reads and writes organisation records in SQL Server through stored procedures and view queries,
 * and mirrors creates, updates and deletes into a user-progress data service and a reporting data
 * service. Create and update serialize the Organisation model to JSON, pass it to a stored
 * procedure, and then read the record back from the view so callers get the stored version. The
 * follow-on service calls run only after the main write has succeeded. Most of their exceptions
 * are swallowed, so the main database can change while those copies lag behind. Most queries use
 * the injected connection provider, but the reference check and the two tenant-scoped lookups use
 * the second provider.
 */
using Administration.Data.Contracts;
using Administration.Data.Models.Structure;
using Administration.Data.Providers;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;

namespace Administration.Data.Services
{
    public class OrganisationDataService : IOrganisationDataService
    {
        private readonly IConnectionProvider _connectionProvider;
        /// <summary>
        /// Used only by ReferenceExists, GetOrganisationByNameAndTenant and
        /// GetOrganisationByDescriptionAndTenant; every other query goes through
        /// _connectionProvider.
        /// </summary>
        private readonly NoHierachyRLSConnectionProvider _noHierachyConnectionProvider;

        private const string OrganisationCreateSP = "sp_OrganisationCreate";
        private const string OrganisationUpdateSP = "sp_OrganisationUpdate";
        private const string OrganisationDeleteSP = "sp_OrganisationDelete";

        /// <summary>
        /// Controls the JSON that the create and update procedures receive as their organisation
        /// parameter, so changing these settings changes what those procedures parse.
        /// </summary>
        private readonly JsonSerializerOptions _jsonSerializerOptions;
        private readonly IMyprogressUserDataService _myprogressUserDataService;
        private readonly ILogger _logger;
        private readonly IReportingDataService _repoReportingDataService;


        public OrganisationDataService(
            IConnectionProvider connectionProvider,
            NoHierachyRLSConnectionProvider noHierachyConnectionProvider,
            JsonSerializerOptions jsonSerializerOptions,
            ILogger<OrganisationDataService> log,
            IMyprogressUserDataService myprogressUserDataService,
            IReportingDataService reportingDataService
        )
        {
            _connectionProvider = connectionProvider;
            _noHierachyConnectionProvider = noHierachyConnectionProvider;
            _jsonSerializerOptions = jsonSerializerOptions;
            _logger = log;
            _myprogressUserDataService = myprogressUserDataService;
            _repoReportingDataService = reportingDataService;
        }

        /// <summary>
        /// The create procedure returns the new id as a scalar. A null id means nothing was
        /// created, and the method then returns null without calling either follow-on service.
        /// </summary>
        public async Task<Organisation> CreateChildOrganisation(Guid parentId, Organisation model, string tenantId)
        {
            var orgData = JsonSerializer.Serialize(model, _jsonSerializerOptions);
            var orgId = await _connectionProvider.ExecuteScalarStoredProcedureAsync<System.Guid?>(OrganisationCreateSP, new SqlParameter[] {
                new SqlParameter ("parentId",parentId),
                new SqlParameter("organisation",orgData)
            });

            if (orgId != null)
            {
                try
                {

                    // Any failure here is discarded without logging, and creation continues.
                    await _myprogressUserDataService.CreateOrganisation((Guid)orgId, parentId, model, tenantId);

                }
                catch { }
                // The model is replaced by the stored row before the reporting call, so the
                // reporting service receives the database version rather than the caller's input.
                model = await GetOrganisationByIdAsync((Guid)orgId);

                    
                try
                {
                    await _repoReportingDataService.CreateChildOrganisation(parentId, model, tenantId);
                }
                catch { }

                return model;
            }

            return null;
        }

        /// <summary>
        /// The primary delete runs first; if it throws, neither follow-on service is called.
        /// </summary>
        public async Task DeleteOrganisationById(Guid id, string tenantId)
        {
           
            await _connectionProvider.ExecuteNonQueryStoredProcedureAsync(OrganisationDeleteSP, new SqlParameter[] {
                new SqlParameter("organisationId", id)
            });

            try
            {
                // Both calls share one try block. If the group delete throws, the reporting delete
                // is skipped and the error is discarded.
                await _myprogressUserDataService.DeleteOrganisationGroup(id, tenantId);
                await _repoReportingDataService.DeleteOrganisationById(id, tenantId);
            }
            catch
            {

            }
        }

        /// <summary>
        /// FOR JSON PATH makes SQL Server return the rows as JSON text rather than a rowset, so the
        /// provider is handed a JSON array to turn into the list.
        /// </summary>
        private const string GetOrgs = @"
select * 
from [dbo].[vw_Organisation_Get]
FOR JSON PATH
";

        public async Task<List<Organisation>> GetOrganisations()
        {
            return await _connectionProvider.ExecuteListQueryAsync<Organisation>(GetOrgs);
        }

        /// <summary>
        /// WITHOUT_ARRAY_WRAPPER drops the surrounding brackets, so a single JSON object comes back
        /// instead of a one-element array.
        /// </summary>
        private const string GetOrgByOrgId = @"
select * 
from [dbo].[vw_Organisation_Get]
where organisationId = @OrganisationId
FOR JSON PATH, WITHOUT_ARRAY_WRAPPER
";

        public async Task<Organisation> GetOrganisationByIdAsync(Guid id)
        {
            return await _connectionProvider.ExecuteQueryAsync<Organisation>(
                GetOrgByOrgId, new SqlParameter[] {
                    new SqlParameter("organisationId", id)
                });
        }

        private const string GetOrgByReference = @"
select * 
from [dbo].[vw_Organisation_Get]
where reference = @OrganisationReference
FOR JSON PATH, WITHOUT_ARRAY_WRAPPER
";

        public async Task<Organisation> GetOrganisationByReferenceAsync(string reference)
        {
            return await _connectionProvider.ExecuteQueryAsync<Organisation>(
                GetOrgByReference, new SqlParameter[] {
                    new SqlParameter("organisationReference", reference)
                });
        }

        private const string GetOrgByName = @"
select * 
from [dbo].[vw_Organisation_Get]
where name = @OrganisationName
FOR JSON PATH, WITHOUT_ARRAY_WRAPPER
";

        /// <summary>
        /// The same input is compared against both SystemId and Reference. Without TOP or ORDER BY,
        /// a scalar read over several matches has no fixed choice of which id it takes.
        /// </summary>
        private const string GetOrgIdByReference = @"
        select [OrganisationId]
        from [dbo].[Organisations]
        where SystemId = @organisationReference
        OR reference = @organisationReference
        ";
        public async Task<Guid?> GetOrganisationIdByReferenceAsync(string reference)
        {
            return await _connectionProvider.ExecuteScalarAsync<Guid?>(
                GetOrgIdByReference, new SqlParameter[] {
                    new SqlParameter("organisationReference", reference)
                });
        }

        /// <summary>
        /// Synchronous twin of GetOrganisationByIdAsync, using the same query text.
        /// </summary>
        public Organisation GetOrganisationById(Guid id)
        {
            return _connectionProvider.ExecuteQuery<Organisation>(
                GetOrgByOrgId, new SqlParameter[] {
                    new SqlParameter("organisationId", id)
                });
        }

        /// <summary>
        /// Order matters: primary update, then reporting, then user-progress, then a fresh read.
        /// Reporting failures are not swallowed; they reach the outer catch, are logged and
        /// rethrown, even though the primary update has already been applied.
        /// </summary>
        public async Task<Organisation> UpdateOrganisationAsync(Guid id, Organisation model, string tenantId)
        {
            try
            {
                var orgData = JsonSerializer.Serialize(model, _jsonSerializerOptions);
                await _connectionProvider.ExecuteNonQueryStoredProcedureAsync(
                    OrganisationUpdateSP, new SqlParameter[] {
                        new SqlParameter ("organisationId",id),
                        new SqlParameter("organisation",orgData)
                    });

                // Reporting is skipped when tenantId is null or empty, but the user-progress call
                // below still runs with that value.
                if (!String.IsNullOrEmpty(tenantId))
                {
                    await _repoReportingDataService.UpdateOrganisationAsync(id, model, tenantId);
                }

                try
                {
                    await _myprogressUserDataService.UpdateOrganisation(id, model, tenantId);
                    
                }
                catch
                {

                }

                return await GetOrganisationByIdAsync(id);
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"error updating org {id}");
                throw;
            }
        }

        /// <summary>
        /// Updates only the primary database; neither follow-on service is told about the change.
        /// </summary>
        public Organisation UpdateOrganisation(Guid id, Organisation model)
        {
            try
            {
                var orgData = JsonSerializer.Serialize(model, _jsonSerializerOptions);
                _connectionProvider.ExecuteNonQueryStoredProcedure(
                    OrganisationUpdateSP, new SqlParameter[] {
                        new SqlParameter ("organisationId",id),
                        new SqlParameter("organisation",orgData)
                    });


                return GetOrganisationById(id);
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"error updating org {id}");
                throw;
            }
        }

        /// <summary>
        /// The inner join on Users selects the organisation that the given user belongs to.
        /// </summary>
        private const string GetOrgByUserId = @"
select vwOG.* 
from [dbo].[vw_Organisation_Get] as vwOG
INNER JOIN [dbo].[Users] as u on u.OrganisationId = vwOG.OrganisationId and u.UserId = @UserId
FOR JSON PATH, WITHOUT_ARRAY_WRAPPER
";

        public async Task<Organisation> GetOrganisationByUserId(Guid userId)
        {
            return await _connectionProvider.ExecuteQueryAsync<Organisation>(GetOrgByUserId, new SqlParameter[] {
                new SqlParameter("userId", userId)
            });
        }

        /// <summary>
        /// TOP 1 without ORDER BY returns an arbitrary match if the join yields several rows.
        /// </summary>
        private const string GetOrgIdByUserId = @"
select top 1 u.OrganisationId
from [dbo].[vw_Organisation_Get] as vwOG
INNER JOIN [dbo].[Users] as u on u.OrganisationId = vwOG.OrganisationId and u.UserId = @UserId
";
        public async Task<Guid> GetOrganisationIdByUserId(Guid userId)
        {
            return await _connectionProvider.ExecuteScalarAsync<Guid>(GetOrgIdByUserId, new SqlParameter[] {
                new SqlParameter("userId", userId)
            });
        }

        /// <summary>
        /// The query yields a bit 1 when a row exists and no row otherwise.
        /// </summary>
        private const string GetExistsOrgId = @"
select top 1 cast(1 as bit) as [exists]
from [dbo].[Organisations]
where organisationId = @OrganisationId
";
        public async Task<bool> OrganisationExists(Guid id)
        {
            var exists = await _connectionProvider.ExecuteScalarAsync<bool?>(GetExistsOrgId,
                new SqlParameter[] {
                    new SqlParameter("organisationId", id)
                });

            // No row gives null, which becomes false, so a missing organisation reads as false
            // rather than throwing.
            return exists ?? false;
        }

        private const string GetExistsReference = @"
select top 1 cast(1 as bit) as [exists]
from [dbo].[Organisations]
where [Reference] = @OrganisationReference
";
        public async Task<bool> ReferenceExists(string reference)
        {
            var exists = await _noHierachyConnectionProvider.ExecuteScalarAsync<bool?>(GetExistsReference,
                new SqlParameter[] {
                    new SqlParameter("organisationReference", reference)
                });

            return exists ?? false;
        }

        /// <summary>
        /// The name is matched exactly within one tenant, and TOP 1 without ORDER BY picks an
        /// arbitrary row when names repeat.
        /// </summary>
        private const string GetOrgByNameAndTenant = @"
select top 1 vwOG.* 
from [dbo].[vw_Organisation_Get]  vwOG
INNER JOIN [dbo].[OrganisationProperties] as op on vwOg.OrganisationId=op.OrganisationId
where op.Name = @orgName AND op.TenantId =@tenantId
FOR JSON PATH, WITHOUT_ARRAY_WRAPPER";

        public async Task<Organisation> GetOrganisationByNameAndTenant(string name, string tenantId)
        {
            return await _noHierachyConnectionProvider.ExecuteQueryAsync<Organisation>(GetOrgByNameAndTenant, new SqlParameter[]
            {
                new SqlParameter("orgName", name),
                new SqlParameter("tenantId", tenantId)

            });
        }

        /// <summary>
        /// The description is wrapped in % wildcards for a substring match. For example, "North"
        /// matches both "North Region" and "Northern Office". Any % or _ in the input also acts as
        /// a pattern character.
        /// </summary>
        private const string GetOrgByDescriptionAndTenant = @"
select top 1 vwOG.* 
from [dbo].[vw_Organisation_Get]  vwOG
INNER JOIN [dbo].[OrganisationProperties] as op on vwOg.OrganisationId=op.OrganisationId
where op.Description LIKE  '%' + @orgName + '%' AND op.TenantId =@tenantId
FOR JSON PATH, WITHOUT_ARRAY_WRAPPER";
        /// <summary>
        /// The description is sent under the parameter name orgName because that is the name the
        /// query text uses.
        /// </summary>
        public async Task<Organisation> GetOrganisationByDescriptionAndTenant(string description, string tenantId)
        {
            return await _noHierachyConnectionProvider.ExecuteQueryAsync<Organisation>(GetOrgByDescriptionAndTenant, new SqlParameter[]
            {
                new SqlParameter("orgName", description),
                new SqlParameter("tenantId", tenantId)

            });
        }
    }
}
