/*
 * Gives a tenant's languages by Guid id; the example sets English as the default.
 */
using Synemex.Tenant.Core.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Administration.Data.Contracts
{
    public interface ITenantDataService
    {
        Task<List<LocalizationModel>> GetTenantLanguages(Guid tenantId);
    }
}
