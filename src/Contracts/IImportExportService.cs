/*
 * Spreadsheet import and export for record types: generate a template, validate a stream into
 * per-row results, import the valid objects, and export records along with those that failed
 * validation.
 */
using Administration.Data.Models.DTO;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Administration.Data.Contracts
{
    public interface IImportExportService
    {
        Task<List<ValidationResult<T>>> ValidateImportRecordsFromStream<T>(Stream stream, string tenantId) where T : IImportRecord, new();
        Task<ImportReturnResult> ImportRecords<T>(List<T> importObjects, string tenantId) where T : IImportRecord;
        Task<(byte[], List<ValidationResult<T>>)> ExportRecords<T>(Guid tenantId) where T : IImportRecord, new();
        Task<byte[]> GenerateImportTemplate<T>(string tenantId) where T : IImportRecord, new();
    }
}
