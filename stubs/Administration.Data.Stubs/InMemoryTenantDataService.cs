// Stand-in for the tenant system, which owns each tenant's languages and does not run here:
// it keeps the languages that its caller gives each tenant.
using Administration.Data.Contracts;
using Synemex.Tenant.Core.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Administration.Data.Stubs
{
    public class InMemoryTenantDataService : ITenantDataService
    {
        private readonly ConcurrentDictionary<Guid, List<LocalizationModel>> _languages = new();

        public void SetTenantLanguages(Guid tenantId, List<LocalizationModel> languages)
        {
            _languages[tenantId] = languages;
        }

        public Task<List<LocalizationModel>> GetTenantLanguages(Guid tenantId)
        {
            return Task.FromResult(_languages[tenantId]);
        }
    }
}
