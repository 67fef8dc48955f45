/*
 * Lists the group types usable by an organisation, which in GroupTypeDataService includes those of
 * its ancestors.
 */
using Administration.Data.Models.Structure;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Administration.Data.Contracts
{
    public interface IGroupTypeDataService
    {
        Task<List<GroupType>> GetGroupTypes(Guid organisationId);
    }
}
