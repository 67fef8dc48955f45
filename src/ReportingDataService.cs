/*
 * Pushes user, organisation and group changes into a reporting database, with one stored procedure
 * for each entity and operation. Create and update methods serialize the entity to JSON using the
 * injected serializer options and pass it as one parameter, alongside ids and the tenant id.
 * Delete methods pass only ids. Every public method goes through
 * ExecuteNonQueryStoredProcedureAsync, which opens a new connection per call, so operations share
 * no connection state. Any exception is caught and logged rather than thrown, and create and
 * update return the entity they received, so callers cannot tell whether the reporting write
 * succeeded.
 */
using Administration.Data.Contracts;
using Administration.Data.Models.Options;
using Administration.Data.Models.Structure;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Data;
using System.Threading.Tasks;
using System.Text.Json;

namespace Administration.Data.Services
{
    public class ReportingDataService : IReportingDataService
    {
        /// <summary>
        /// Read once in the constructor; every stored procedure call opens a fresh connection with
        /// it.
        /// </summary>
        private readonly string _reportingConnectionString;
        private readonly JsonSerializerOptions _jsonSerializerOptions;
        private readonly ILogger _logger;


        /// <summary>
        /// Each name is sent as CommandText with CommandType.StoredProcedure, so it is called by
        /// name rather than run as SQL text.
        /// </summary>
        private const string UserCreateSP = "sp_UserCreate";
        private const string UserUpdateSP = "sp_UserUpdate";
        private const string UserDeleteSP = "sp_UserDelete";
        private const string OrganisationCreateSP = "sp_OrganisationCreate";
        private const string OrganisationUpdateSP = "sp_OrganisationUpdate";
        private const string OrganisationDeleteSP = "sp_OrganisationDelete";
        private const string GroupCreateSP = "sp_GroupCreate";
        private const string GroupUpdateSP = "sp_GroupUpdate";
        private const string GroupDeleteSP = "sp_GroupDelete";
       

        public ReportingDataService(
                IOptions<DynamicConnectionStringOptions> options,
                ILogger<ReportingDataService> log,
                JsonSerializerOptions jsonSerializerOptions)
        {
            _reportingConnectionString = options.Value.ReportConnectionString;
            _jsonSerializerOptions = jsonSerializerOptions;
            _logger = log;
        }

        public async Task<Organisation> CreateChildOrganisation(Guid parentId, Organisation org, string tenantId)
        {
            // Serialization and the database call share one try, so a serialization error is
            // logged the same way as a database error and never reaches the caller.
            try
            {
                var orgData = JsonSerializer.Serialize(org, _jsonSerializerOptions);
                // The procedure receives the parent id and the whole organisation as JSON text.
                await ExecuteNonQueryStoredProcedureAsync(OrganisationCreateSP, new SqlParameter[] {
                new SqlParameter ("parentId",parentId),
                new SqlParameter("organisation",orgData)
            });
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Problem  creating  organisation record {org.OrganisationId} for reporting dw.");
            }

            // Returned unchanged whether or not the write succeeded; nothing from the procedure is
            // read back.
            return org;
        }


        public async Task<Group> CreateGroup(Group gr, string tenantId)
        {
            try
            {
                var groupData = JsonSerializer.Serialize(gr, _jsonSerializerOptions);

                // Same pattern as the organisation create: the group is sent as JSON text, here
                // with the tenant id.
                await ExecuteNonQueryStoredProcedureAsync(GroupCreateSP, new SqlParameter[] {
            new SqlParameter("group",groupData),
                new SqlParameter("tenantId",tenantId)
            });
            }
            catch (Exception e)
            {

                _logger.LogError(e, $"Problem  creating  group record {gr.GroupId} for reporting dw.");
            }

            return gr;
        }

        public async Task<User> CreateUser(User u, string tenantId)
        {

            try
            {
                var userData = JsonSerializer.Serialize(u, _jsonSerializerOptions);

                await ExecuteNonQueryStoredProcedureAsync(UserCreateSP, new SqlParameter[] {
            new SqlParameter("user",userData),
                new SqlParameter("tenantId",tenantId)
            });
            }
            catch (Exception e)
            {

                _logger.LogError(e, $"Problem  creating  user record {u.UserId} for reporting dw.");
            }
            return u;
        }

        /// <summary>
        /// Delete procedures receive only the key and the tenant id; no entity is serialized.
        /// </summary>
        public async Task DeleteGroup(Guid groupId, string tenantId)
        {
            try
            {
                await ExecuteNonQueryStoredProcedureAsync(GroupDeleteSP, new SqlParameter[] {
                new SqlParameter ("groupId",groupId),
                    new SqlParameter("tenantId",tenantId)
                });
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Problem deleteing group {groupId} for reporting dw.");
            }
        }

        public async Task DeleteOrganisationById(Guid organisationId, string tenantId)
        {
            try
            {
                await ExecuteNonQueryStoredProcedureAsync(OrganisationDeleteSP, new SqlParameter[] {
                new SqlParameter ("organisationId",organisationId),
                        new SqlParameter("tenantId",tenantId)
                    });
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Problem deleteing organisation {organisationId} for reporting dw.");
            }
        }

        public async Task DeleteUser(Guid userId, string tenantId)
        {
            try
            {
                await ExecuteNonQueryStoredProcedureAsync(UserDeleteSP, new SqlParameter[] {
                new SqlParameter ("userId",userId),
                    new SqlParameter("tenantId",tenantId)

                });
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Problem deleteing {userId} for reporting dw.");
            }
        }

        /// <summary>
        /// The key is sent separately from the serialized body, so the procedure gets both the id
        /// to match and the new data.
        /// </summary>
        public async Task<Group> UpdateGroup(Guid groupId, Group gr, string tenantId)
        {
            try
            {
                var groupData = JsonSerializer.Serialize(gr, _jsonSerializerOptions);

                // The three parameters are named groupId, group and tenantId, and these names must
                // match the procedure's parameter names.
                await ExecuteNonQueryStoredProcedureAsync(GroupUpdateSP, new SqlParameter[] {
                    new SqlParameter ("groupId",groupId),
                    new SqlParameter("group",groupData),
                        new SqlParameter("tenantId",tenantId)
                });
            }
            catch (Exception e)
            {

                _logger.LogError(e, $"Problem  updating  group  record {groupId} for reporting dw.");
            }
            return gr;
        }

        public async Task<Organisation> UpdateOrganisationAsync(Guid organisationId, Organisation org, string tenantId)
        {
            
            try
            {
                var orgData = JsonSerializer.Serialize(org, _jsonSerializerOptions);

                await ExecuteNonQueryStoredProcedureAsync(OrganisationUpdateSP, new SqlParameter[] {
                new SqlParameter ("organisationId",organisationId),
                new SqlParameter("organisation",orgData),
                    new SqlParameter("tenantId",tenantId)


            });
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Problem  updating  organisation  record {organisationId} for reporting dw.");
            }

            return org;
        }

        public async Task<User> UpdateUser(Guid userId, User u, string tenantId)
        {
            try
            {
                var userData = JsonSerializer.Serialize(u, _jsonSerializerOptions);
                // Like the other updates, this sends the key, the JSON body and the tenant id. Any
                // failure is logged below and the input user is still returned.
                await ExecuteNonQueryStoredProcedureAsync(UserUpdateSP, new SqlParameter[] {
                new SqlParameter ("userId",userId),
                new SqlParameter("user",userData),
                    new SqlParameter("tenantId",tenantId)
                });
            }
            catch (Exception e)
            {

                _logger.LogError(e, $"Problem  updating  user record {u.UserId} for reporting dw.");
            }

            return u;
        }

        /// <summary>
        /// Shared helper that every public method uses. Exceptions thrown here propagate to the
        /// calling method, which logs them. The connection and command are using declarations, so
        /// both are disposed when the method ends. Because the method is virtual, a derived type
        /// can override it to replace the database round trip.
        /// </summary>
        public virtual async Task ExecuteNonQueryStoredProcedureAsync(string storedProcedure, SqlParameter[] parameters = null)
        {
            using SqlConnection connection = new(_reportingConnectionString);
            // The connection opens synchronously; only the command execution below is awaited.
            connection.Open();

            using SqlCommand command = connection.CreateCommand();
            command.CommandType = CommandType.StoredProcedure;
            command.CommandText = storedProcedure;

            // A null array means the procedure is called with no parameters.
            if (parameters != null)
            {
                // The SqlParameter objects themselves are attached, and a parameter can belong to
                // only one collection. This is why each caller builds a new array per call.
                command.Parameters.AddRange(parameters);
            }

            // The affected-row count returned here is discarded.
            await command.ExecuteNonQueryAsync();
        }
    }
}
