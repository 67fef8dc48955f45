// Stand-in for SQL Server with the administration database, which does not run here. It keeps the
// tables in memory and answers each statement and stored procedure that the services send, as SQL
// Server would: FOR JSON PATH text split into rows of 2033 characters, nothing when no row matches,
// scalars, and a new id from a create. A statement is told by the tables and conditions it names.
// Hand one instance in as both connection providers; seed it with the Add methods.
using Administration.Data.Models.Options;
using Administration.Data.Models.Structure;
using Administration.Data.Providers;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace Administration.Data.Stubs
{
    public class InMemoryAdministrationDatabase : NoHierachyRLSConnectionProvider
    {
        private class OrganisationRow
        {
            public Organisation Organisation { get; set; }
            public Guid? ParentId { get; set; }
            public string TenantId { get; set; }
        }

        private readonly object _lock = new();
        private readonly JsonSerializerOptions _jsonSerializerOptions;
        private readonly List<OrganisationRow> _organisations = new();
        private readonly List<(Guid OrganisationId, Role Role)> _roles = new();
        private readonly List<User> _users = new();

        public InMemoryAdministrationDatabase(JsonSerializerOptions jsonSerializerOptions)
            : base(Options.Create(new DynamicConnectionStringOptions()), jsonSerializerOptions)
        {
            _jsonSerializerOptions = jsonSerializerOptions;
        }

        public void AddOrganisation(Organisation organisation, string tenantId, Guid? parentId = null)
        {
            lock (_lock) _organisations.Add(new OrganisationRow { Organisation = organisation, ParentId = parentId, TenantId = tenantId });
        }

        public void AddRole(Guid organisationId, Role role)
        {
            lock (_lock) _roles.Add((organisationId, role));
        }

        public void AddUser(User user)
        {
            lock (_lock) _users.Add(user);
        }

        protected override Task<List<object>> ReadFirstColumnAsync(string commandText, CommandType commandType, SqlParameter[] parameters)
        {
            return Task.FromResult(ReadFirstColumn(commandText, commandType, parameters));
        }

        protected override List<object> ReadFirstColumn(string commandText, CommandType commandType, SqlParameter[] parameters)
        {
            var values = (parameters ?? Array.Empty<SqlParameter>())
                .ToDictionary(p => p.ParameterName.TrimStart('@'), p => p.Value, StringComparer.OrdinalIgnoreCase);

            lock (_lock)
            {
                var rows = (commandType == CommandType.StoredProcedure ? Procedure(commandText, values) : Query(commandText, values)).ToList();

                if (!commandText.Contains("FOR JSON") || rows.Count == 0)
                {
                    return rows;
                }

                var json = JsonSerializer.Serialize(rows);
                if (commandText.Contains("WITHOUT_ARRAY_WRAPPER"))
                {
                    json = json[1..^1];
                }

                return json.Chunk(2033).Select(chunk => (object)new string(chunk)).ToList();
            }
        }

        private IEnumerable<object> Query(string sql, Dictionary<string, object> p)
        {
            if (sql.Contains("vw_Role_Get"))
            {
                // all roles, or those of an organisation and its ancestors (IsDescendantOf)
                var owners = p.TryGetValue("organisationId", out var id) ? Ancestors((Guid)id).ToList() : null;
                return _roles.Where(r => owners == null || owners.Contains(r.OrganisationId)).Select(r => r.Role);
            }

            IEnumerable<Organisation> matches;

            if (p.TryGetValue("userId", out var userId))
            {
                var ids = _users.Where(u => u.UserId == (Guid)userId).Select(u => u.OrganisationId).ToList();
                matches = Organisations(o => ids.Contains(o.Organisation.OrganisationId));
            }
            else if (p.TryGetValue("organisationId", out var organisationId))
            {
                matches = Organisations(o => o.Organisation.OrganisationId == (Guid)organisationId);
            }
            else if (p.TryGetValue("organisationReference", out var reference))
            {
                matches = Organisations(o => Same(o.Organisation.Reference, (string)reference)
                    || sql.Contains("SystemId") && Same(o.Organisation.SystemId, (string)reference));
            }
            else if (p.TryGetValue("orgName", out var text))
            {
                // op.Name = @orgName, or op.Description LIKE '%' + @orgName + '%', in a tenant
                matches = Organisations(o => Same(o.TenantId, (string)p["tenantId"]) && (sql.Contains("LIKE")
                    ? o.Organisation.Description?.Contains((string)text, StringComparison.OrdinalIgnoreCase) == true
                    : Same(o.Organisation.Name, (string)text)));
            }
            else
            {
                matches = Organisations(o => true);
            }

            if (sql.Contains("FOR JSON"))
            {
                return matches;
            }

            // select top 1 cast(1 as bit) as [exists], or the organisation's id
            return sql.Contains("cast(1 as bit)") ? matches.Select(o => (object)true).Take(1) : matches.Select(o => (object)o.OrganisationId);
        }

        private IEnumerable<object> Procedure(string name, Dictionary<string, object> p)
        {
            switch (name)
            {
                case "sp_OrganisationCreate":
                    var organisation = Parse<Organisation>(p["organisation"]);
                    organisation.OrganisationId = Guid.NewGuid();
                    var parentId = (Guid)p["parentId"];
                    _organisations.Add(new OrganisationRow { Organisation = organisation, ParentId = parentId, TenantId = Find(parentId).TenantId });
                    return new object[] { organisation.OrganisationId };

                case "sp_OrganisationUpdate":
                    var row = Find((Guid)p["organisationId"]);
                    row.Organisation = Parse<Organisation>(p["organisation"]);
                    row.Organisation.OrganisationId = (Guid)p["organisationId"];
                    return Array.Empty<object>();

                case "sp_OrganisationDelete":
                    _organisations.RemoveAll(o => o.Organisation.OrganisationId == (Guid)p["organisationId"]);
                    return Array.Empty<object>();
            }

            throw new NotSupportedException(name);
        }

        private T Parse<T>(object json)
        {
            return JsonSerializer.Deserialize<T>((string)json, _jsonSerializerOptions);
        }

        // SQL Server compares text without regard to case.
        private static bool Same(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        private OrganisationRow Find(Guid organisationId)
        {
            return _organisations.FirstOrDefault(o => o.Organisation.OrganisationId == organisationId);
        }

        private IEnumerable<Organisation> Organisations(Func<OrganisationRow, bool> where)
        {
            return _organisations.Where(where).Select(o => o.Organisation).ToList();
        }

        // An organisation and each of its parents: every organisation that it IsDescendantOf.
        private IEnumerable<Guid> Ancestors(Guid organisationId)
        {
            for (var row = Find(organisationId); row != null; row = row.ParentId is Guid parentId ? Find(parentId) : null)
            {
                yield return row.Organisation.OrganisationId;
            }
        }
    }
}
