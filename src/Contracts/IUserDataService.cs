/*
 * Reads and writes users. In UserDataService, GetUserIdByIdentifier compares the identifier with
 * the text of the user id, and CreateUser and UpdateUser return the user read back after the
 * stored procedure has run.
 */
using Administration.Data.Models.DTO;
using Administration.Data.Models.Structure;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Administration.Data.Contracts
{
    public interface IUserDataService
    {
        Task<List<UserRecord>> GetUsersForBulkExport();
        Task<User> GetUserByEmail(string email);
        Task<Guid?> GetUserIdByIdentifier(string identifier);
        Task<User> GetUserById(Guid userId);
        Task<User> UpdateUser(Guid userId, User model, string tenantId, Guid organisationId);
        Task<User> CreateUser(User model, string password, string tenantId, bool sendInvitation);
    }
}
