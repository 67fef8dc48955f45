/*
 * Reads, creates and updates users through IConnectionProvider. Reads are SQL texts returning FOR
 * JSON output or a single id. Create and update send the whole user as one JSON text to a stored
 * procedure, read the stored user back by id and only then pass that copy to the reporting
 * service. An exception from the procedure or the read-back therefore stops the call before the
 * reporting store is touched.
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
    public class UserDataService : IUserDataService
    {
        private readonly IConnectionProvider _connectionProvider;
        private readonly JsonSerializerOptions _jsonSerializerOptions;
        private readonly IReportingDataService _repoReportingDataService;

        private const string UserCreateSP = "sp_UserCreate";
        private const string UserUpdateSP = "sp_UserUpdate";

        public UserDataService(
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
        /// FOR JSON PATH yields an array, read as List&lt;UserRecord&gt;; no rows gives an empty
        /// list.
        /// </summary>
        private const string GetUsersForExport = @"
select * 
from [dbo].[vw_UserExport_Get]
FOR JSON PATH
";

        public async Task<List<UserRecord>> GetUsersForBulkExport()
        {
            return await _connectionProvider.ExecuteListQueryAsync<UserRecord>(GetUsersForExport);
        }

        /// <summary>
        /// A single JSON object per match; an unknown email gives no rows and a null user.
        /// </summary>
        private const string GetUserByEmailSQL = @"
select * 
from [dbo].[vw_User_Get]
where email = @Email
FOR JSON PATH, WITHOUT_ARRAY_WRAPPER
";

        public async Task<User> GetUserByEmail(string email)
        {
            return await _connectionProvider.ExecuteQueryAsync<User>(GetUserByEmailSQL, new SqlParameter[] {
                new SqlParameter("email", email)
            });
        }

        /// <summary>
        /// The identifier is compared with the id as text, so it must be the 36-character
        /// hyphenated form: a braced 38-character value or a 32-character form without hyphens
        /// matches nothing and yields null.
        /// </summary>
        private const string GetUserIdByIdentifierSQL = @"
select top 1 [UserId]
from [dbo].[Users]
where convert(nvarchar(36), [UserId]) = @UserIdentifier
";

        public async Task<Guid?> GetUserIdByIdentifier(string identifier)
        {
            return await _connectionProvider.ExecuteScalarAsync<Guid?>(GetUserIdByIdentifierSQL, new SqlParameter[] {
                new SqlParameter("userIdentifier", identifier)
            });
        }

        /// <summary>
        /// An unknown id gives no rows and a null user.
        /// </summary>
        private const string GetUserByUserId = @"
select * 
from [dbo].[vw_User_Get]
where userId = @UserId
FOR JSON PATH, WITHOUT_ARRAY_WRAPPER
";

        public async Task<User> GetUserById(Guid userId)
        {
            return await _connectionProvider.ExecuteQueryAsync<User>(GetUserByUserId, new SqlParameter[] {
                new SqlParameter("userId", userId)
            });
        }

        public async Task<User> UpdateUser(Guid userId, User model, string tenantId, Guid organisationId)
        {
            // The whole model goes as JSON, while the user and organisation ids are sent as
            // parameters of their own beside it.
            var userData = JsonSerializer.Serialize(model, _jsonSerializerOptions);
            await _connectionProvider.ExecuteNonQueryStoredProcedureAsync(UserUpdateSP, new SqlParameter[] {
                new SqlParameter("userId", userId),
                new SqlParameter("organisationId", organisationId),
                new SqlParameter("user", userData)
            });

            // The returned user is the stored row, not the caller's model, so the reporting copy
            // gets the values the procedure wrote.
            model = await GetUserById(userId);
            await _repoReportingDataService.UpdateUser(userId, model, tenantId);

            return model;
        }

        // Its one caller, the import, gives no password and asks for no invitation: this layer keeps neither.
        public async Task<User> CreateUser(User model, string password, string tenantId, bool sendInvitation)
        {
            var userData = JsonSerializer.Serialize(model, _jsonSerializerOptions);
            // Read as Guid? so that both no row and a NULL value become null.
            var userId = await _connectionProvider.ExecuteScalarStoredProcedureAsync<Guid?>(UserCreateSP, new SqlParameter[] {
                new SqlParameter("user", userData)
            });

            // With no id, the method returns null and the reporting service is not called.
            if (userId != null)
            {
                model = await GetUserById((Guid)userId);
                await _repoReportingDataService.CreateUser(model, tenantId);

                return model;
            }

            return null;
        }
    }
}
