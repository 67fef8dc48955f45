// Stand-in for the reporting data warehouse on SQL Server, which does not run here: the real
// ReportingDataService builds each call, and this records the procedure's name and parameters
// instead of sending them.
using Administration.Data.Models.Options;
using Administration.Data.Services;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;

namespace Administration.Data.Stubs
{
    public class RecordingReportingDataService : ReportingDataService
    {
        public List<(string StoredProcedure, SqlParameter[] Parameters)> Calls { get; } = new();

        public RecordingReportingDataService(ILogger<ReportingDataService> log, JsonSerializerOptions jsonSerializerOptions)
            : base(Options.Create(new DynamicConnectionStringOptions()), log, jsonSerializerOptions)
        {
        }

        public override Task ExecuteNonQueryStoredProcedureAsync(string storedProcedure, SqlParameter[] parameters = null)
        {
            Calls.Add((storedProcedure, parameters));
            return Task.CompletedTask;
        }
    }
}
