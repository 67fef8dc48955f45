/*
 * Reads groups by id or reference, lists group rows for bulk export, and creates groups;
 * GroupDataService implements it over IConnectionProvider.
 */
using Administration.Data.Models.DTO;
using Administration.Data.Models.Structure;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Administration.Data.Contracts
{
    public interface IGroupDataService
    {
        Task<List<GroupRecord>> GetGroupsForBulkExport();
        Task<Guid?> GetGroupIdByReferenceAsync(string reference);
        Task<Group> GetGroupById(Guid groupId);
        /// <summary>
        /// In GroupDataService, this returns null when the procedure yields no id.
        /// </summary>
        Task<Group> CreateGroup(Group model, string tenantId);
    }
}
