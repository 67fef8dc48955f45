// Stand-in for SQL Server with the administration database, which does not run here. It keeps the
// tables in memory and answers each statement and stored procedure that the services send, as SQL
// Server would: FOR JSON PATH text split into rows of 2033 characters, nothing when no row matches,
// scalars, and a new id from a create. A statement is told by the tables and conditions it names.
// Hand one instance in as both connection providers; seed it with the Add methods.
using Administration.Data.Models.DTO;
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
        private readonly List<(Guid OrganisationId, GroupType GroupType)> _groupTypes = new();
        private readonly List<(string Reference, Group Group)> _groups = new();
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

        public void AddGroupType(Guid organisationId, GroupType groupType)
        {
            lock (_lock) _groupTypes.Add((organisationId, groupType));
        }

        public void AddGroup(Group group, string reference)
        {
            lock (_lock) _groups.Add((reference, group));
        }

        // A user's Groups are its memberships, each group with the user's GroupRoleId in it.
        public void AddUser(User user)
        {
            lock (_lock) _users.Add(user);
        }

        protected override Task<List<object>> ReadFirstColumnAsync(string commandText, CommandType commandType, SqlParameter[] parameters)
        {
            // This completes synchronously, because the work runs under the lock before the task
            // is returned. A real SqlClient read may complete later.
            return Task.FromResult(ReadFirstColumn(commandText, commandType, parameters));
        }

        protected override List<object> ReadFirstColumn(string commandText, CommandType commandType, SqlParameter[] parameters)
        {
            var values = (parameters ?? Array.Empty<SqlParameter>())
                .ToDictionary(p => p.ParameterName.TrimStart('@'), p => p.Value, StringComparer.OrdinalIgnoreCase);

            lock (_lock)
            {
                var rows = (commandType == CommandType.StoredProcedure ? Procedure(commandText, values) : Query(commandText, values)).ToList();

                // This takes the first row in the order the lists were filled. SQL Server sets no
                // order for TOP without ORDER BY.
                if (commandText.Contains("select top 1"))
                {
                    rows = rows.Take(1).ToList();
                }

                if (!commandText.Contains("FOR JSON") || rows.Count == 0)
                {
                    return rows;
                }

                // The rows are serialised with default options, so null properties are written out
                // and names follow the C# properties. SQL Server's FOR JSON PATH leaves out NULL
                // columns unless INCLUDE_NULL_VALUES is given.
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
                return Owned(_roles, p);
            }

            if (sql.Contains("vw_GroupType_Get"))
            {
                return Owned(_groupTypes, p);
            }

            if (sql.Contains("vw_UserExport_Get"))
            {
                return _users.Select(UserRecordOf);
            }

            if (sql.Contains("vw_User_Get"))
            {
                return _users.Where(u => p.TryGetValue("email", out var email) ? Same(u.Email, (string)email) : u.UserId == (Guid)p["userId"]);
            }

            if (p.TryGetValue("userIdentifier", out var identifier))
            {
                return _users.Where(u => Same(u.UserId.ToString(), (string)identifier)).Select(u => (object)u.UserId);
            }

            if (sql.Contains("vw_GroupExport_Get"))
            {
                return _groups.Select(g => GroupRecordOf(g.Group));
            }

            if (sql.Contains("vw_Group_Get"))
            {
                return _groups.Where(g => g.Group.GroupId == (Guid)p["groupId"]).Select(g => g.Group);
            }

            if (p.TryGetValue("groupReference", out var groupReference))
            {
                return _groups.Where(g => Same(g.Reference, (string)groupReference)).Select(g => (object)g.Group.GroupId);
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

            // cast(1 as bit) as [exists], or the organisation's id
            return sql.Contains("cast(1 as bit)") ? matches.Select(o => (object)true) : matches.Select(o => (object)o.OrganisationId);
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

                case "sp_UserCreate":
                    var user = Parse<User>(p["user"]);
                    user.UserId = Guid.NewGuid();
                    _users.Add(user);
                    return new object[] { user.UserId };

                case "sp_UserUpdate":
                    var updated = Parse<User>(p["user"]);
                    updated.UserId = (Guid)p["userId"];
                    updated.OrganisationId = (Guid)p["organisationId"];
                    _users[_users.FindIndex(u => u.UserId == updated.UserId)] = updated;
                    return Array.Empty<object>();

                case "sp_GroupCreate":
                    var group = Parse<Group>(p["group"]);
                    group.GroupId = Guid.NewGuid();
                    _groups.Add((null, group));
                    return new object[] { group.GroupId };
            }

            // An unknown procedure throws NotSupportedException here, where SQL Server fails the
            // call with a SqlException.
            throw new NotSupportedException(name);
        }

        // vw_UserExport_Get: a user with its organisation's reference, its role's reference, and its
        // groups by reference, each with the name of the user's role in it.
        private UserRecord UserRecordOf(User user)
        {
            return new UserRecord
            {
                UserIdentifier = user.UserId.ToString(),
                FirstName = user.FirstName,
                LastName = user.LastName,
                Email = user.Email,
                OrgReference = Find(user.OrganisationId)?.Organisation.Reference,
                OrganisationRole = RoleOf(user.RoleId)?.Reference,
                ExternalIdentifier = user.ExternalIdentifier,
                GroupRoleDictionary = (user.Groups ?? new List<Group>()).ToDictionary(
                    g => _groups.First(r => r.Group.GroupId == g.GroupId).Reference,
                    g => RoleOf(g.GroupRoleId)?.Name.Values.First()),
                UserId = user.UserId,
                OrganisationId = user.OrganisationId,
                RoleId = user.RoleId
            };
        }

        // vw_GroupExport_Get: a group with its organisation's reference and its group type's name.
        private GroupRecord GroupRecordOf(Group group)
        {
            return new GroupRecord
            {
                Name = group.Name,
                Description = group.Description,
                StartDate = group.StartDate,
                EndDate = group.EndDate,
                OrgReference = Find(group.OrganisationId)?.Organisation.Reference,
                GroupTypeName = _groupTypes.FirstOrDefault(t => t.GroupType.GroupTypeId == group.GroupTypeId).GroupType?.Name.Values.First(),
                OrganisationId = group.OrganisationId,
                GroupTypeId = group.GroupTypeId
            };
        }

        private Role RoleOf(Guid? roleId)
        {
            return _roles.FirstOrDefault(r => r.Role.RoleId == roleId).Role;
        }

        // All rows, or those owned by an organisation and its ancestors (IsDescendantOf).
        private IEnumerable<object> Owned<T>(List<(Guid OrganisationId, T Item)> rows, Dictionary<string, object> p)
        {
            var owners = p.TryGetValue("organisationId", out var id) ? Ancestors((Guid)id).ToList() : null;
            return rows.Where(r => owners == null || owners.Contains(r.OrganisationId)).Select(r => (object)r.Item);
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
            return _organisations.Where(where).Select(o => o.Organisation);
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
