/*
 * Moves user and group records between Excel workbooks and the tenant's data services. Import
 * begins in ValidateImportRecordsFromStream. It checks the sheet's header row against headers
 * built by reflection from the record type and the tenant's languages, turns each row into a
 * record, and sends every record through ValidateRecord. ValidateRecord and its user and group
 * helpers resolve references into ids and write them onto the same record objects. ImportRecords
 * then passes those resolved records to ImportObject, which creates or updates users and creates
 * groups. ExportRecords and GenerateImportTemplate work in the other direction, writing the column
 * layout with ClosedXML and returning the workbook as a byte array.
 */
using Administration.Data.Contracts;
using Administration.Data.Models.DTO;
using Administration.Data.Models.Structure;
using Administration.Data.Utility;
using ClosedXML.Excel;
using ExcelDataReader;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Reflection;
using System.Text.Json;
using Synemex.Tenant.Core.Models;
using Microsoft.Extensions.Logging;

namespace Administration.Data.Services
{
    /// <summary>
    /// Keeps no state between calls: every method builds its own lists and workbooks, while
    /// validation changes the records it is given in place.
    /// </summary>
    public class ImportExportService : IImportExportService
    {
        /// <summary>
        /// Services arrive through the constructor and are only read afterwards; the organisation,
        /// group type, user, group, role and tenant services carry the lookups and writes the
        /// methods below make.
        /// </summary>
        private readonly IConnectionProvider _connectionProvider;
        private readonly IOrganisationDataService _organisationDataService;
        private readonly IGroupTypeDataService _groupTypeDataService;
        private readonly IUserDataService _userDataService;
        private readonly IGroupDataService _groupDataService;
        private readonly IRoleDataService _roleDataService;
        private readonly JsonSerializerOptions _jsonSerializerOptions;
        private readonly ILogger _logger;
        private readonly ITenantDataService _tenantDataService;
        private readonly EFCoreODataProvider _dbContext;

        /// <summary>
        /// A static constructor runs once, before the type is first used, so the registration is in
        /// place before any reader is created in ValidateImportRecordsFromStream.
        /// </summary>
        static ImportExportService()
        {
            // ExcelDataReader reads the code page 1252 that .NET does not hold without this provider.
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        }

        public ImportExportService(IConnectionProvider connectionProvider, JsonSerializerOptions jsonSerializerOptions,
            IOrganisationDataService organisationDataService, IGroupTypeDataService groupTypeDataService, IGroupDataService groupDataService,
             IUserDataService userDataService, IRoleDataService roleDataService, ITenantDataService tenantDataService, EFCoreODataProvider dbContext, ILogger<ImportExportService> log)
        {
            _connectionProvider = connectionProvider;
            _jsonSerializerOptions = jsonSerializerOptions;
            _organisationDataService = organisationDataService;
            _groupTypeDataService = groupTypeDataService;
            _groupDataService = groupDataService;
            _userDataService = userDataService;
            _roleDataService = roleDataService;
            _tenantDataService = tenantDataService;
            _dbContext = dbContext;
            _logger = log;
        }

        /// <summary>
        /// Reads the first worksheet of an Excel stream and returns one ValidationResult per data
        /// row. If the headers differ from those GetExpectedHeaders builds, it instead returns a
        /// single Error result with no record. The tenantId must parse as a Guid, because
        /// Guid.Parse throws otherwise before any row is mapped.
        /// </summary>
        public async Task<List<ValidationResult<T>>> ValidateImportRecordsFromStream<T>(Stream stream, string tenantId) where T : IImportRecord, new()
        {
            var validationResults = new List<ValidationResult<T>>();

            using var reader = ExcelReaderFactory.CreateReader(stream);

            // UseHeaderRow turns the sheet's first row into column names, so Rows holds data rows
            // only and cells can be read by header text.
            var dataSet = reader.AsDataSet(new ExcelDataSetConfiguration
            {
                ConfigureDataTable = _ => new ExcelDataTableConfiguration
                {
                    UseHeaderRow = true
                }
            });

            // Only the first sheet is read; any other sheets in the workbook are ignored.
            var worksheet = dataSet.Tables[0];
            var rowCount = worksheet.Rows.Count;

            var records = new List<T>();
            // The same property array drives both the header check and the row mapping, so both
            // walk the properties in the same order.
            var properties = typeof(T).GetProperties();
            var languages = await _tenantDataService.GetTenantLanguages(Guid.Parse(tenantId));

            var actualHeaders = worksheet.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList();
            // Pairs are taken from the sheet only while both headers of index N exist. For
            // example, with GroupReference1, GroupRole1 and GroupReference2 but no GroupRole2,
            // only pair 1 is expected, and the stray GroupReference2 then makes the comparison
            // below fail.
            var expectedHeaders = GetExpectedHeaders<T>(properties, languages, actualHeaders);

            // SequenceEqual compares order as well as content, so a sheet with the right columns
            // in a different order is rejected, as is one with any extra column outside the group
            // pairs.
            if (!expectedHeaders.SequenceEqual(actualHeaders))
            {
                var result = new ValidationResult<T>
                {
                    ImportObject = default,
                    Messages = new List<ValidationMessage>
                    {
                        new ValidationMessage {
                            // Message types are plain strings; this method and the validators use
                            // Error, Warning and Information.
                            MessageType = "Error",
                            Message = "The Excel spreadsheet headers do not match the expected format."
                        }
                    }
                };

                validationResults.Add(result);

                return validationResults;
            }

            for (int rowIndex = 0; rowIndex < rowCount; rowIndex++)
            {
                // Each row in the table becomes a record; nothing here skips rows whose cells are
                // blank.
                var row = worksheet.Rows[rowIndex];
                var record = new T();

                foreach (var property in properties)
                {
                    // Properties marked ExcelIgnore have no column in GetExpectedHeaders either,
                    // so they keep their defaults here.
                    if (property.GetCustomAttribute<ExcelIgnoreAttribute>() != null) continue;

                    if (property.PropertyType == typeof(TranslatedProperty))
                    {
                        var translatedProperty = new TranslatedProperty();

                        foreach (var language in languages)
                        {
                            // Each language has its own column: property Name with languages en
                            // and fr reads Name(en) and Name(fr). A blank cell leaves that
                            // language out of the dictionary rather than storing an empty string.
                            var columnName = $"{property.Name}({language.Name})";

                            if (row.Table.Columns.Contains(columnName))
                            {
                                var value = row[columnName];
                                if (value != null && value != DBNull.Value)
                                {
                                    translatedProperty[language.Name] = value.ToString();
                                }
                            }
                        }

                        property.SetValue(record, translatedProperty);
                    }
                    else
                    {
                        var columnName = property.Name;

                        // After the header check this column is present for every non-ignored
                        // property, but the test still keeps the row indexer from throwing on a
                        // missing column.
                        if (row.Table.Columns.Contains(columnName))
                        {
                            var value = row[columnName];
                            if (value != null && value != DBNull.Value)
                            {
                                // Date cells are parsed from their text using the current
                                // culture's rules; text that fails to parse leaves the property at
                                // its default and adds no message. Every other mapped property is
                                // given the cell's text as a string.
                                if (property.PropertyType == typeof(DateTimeOffset) || property.PropertyType == typeof(DateTimeOffset?))
                                {
                                    if (DateTimeOffset.TryParse(value.ToString(), out var dateTimeOffset))
                                    {
                                        property.SetValue(record, dateTimeOffset);
                                    }
                                }
                                else
                                {
                                    property.SetValue(record, value.ToString());
                                }
                            }
                        }
                    }
                }

                // Group memberships are held in numbered column pairs rather than in properties.
                // The loop reads GroupReference1/GroupRole1, then pair 2, and so on, and stops at
                // the first index where either header is missing.
                if (record is UserRecord userRecord)
                {
                    var groupRoleDictionary = new Dictionary<string, string>();
                    var groupReferenceIndex = 1;

                    while (true)
                    {
                        var groupReferenceHeader = $"GroupReference{groupReferenceIndex}";
                        var groupRoleHeader = $"GroupRole{groupReferenceIndex}";

                        if (!actualHeaders.Contains(groupReferenceHeader) || !actualHeaders.Contains(groupRoleHeader))
                            break;

                        var groupReference = row[groupReferenceHeader]?.ToString();
                        var groupRole = row[groupRoleHeader]?.ToString();

                        // Empty reference cells are skipped, since DBNull gives an empty string. A
                        // reference repeated in a later pair overwrites the earlier role:
                        // GroupRef1/Student followed by GroupRef1/Teacher keeps Teacher.
                        if (!string.IsNullOrEmpty(groupReference))
                        {
                            groupRoleDictionary[groupReference] = groupRole;
                        }

                        groupReferenceIndex++;
                    }

                    userRecord.GroupRoleDictionary = groupRoleDictionary;
                }

                records.Add(record);
            }

            // Validation writes resolved ids (organisation, role, user, group type, group roles)
            // onto these same record objects, and ImportObject later reads those ids rather than
            // the references.
            validationResults.AddRange(await ValidateImportRecords(records, languages));

            return validationResults;
        }

        /// <summary>
        /// Imports the records one at a time in list order. Each record has its own try/catch, so
        /// an exception from one record becomes an Error message and the remaining records still
        /// run. The records are expected to have gone through validation first, because
        /// ImportObject uses the ids that validation filled in.
        /// </summary>
        public async Task<ImportReturnResult> ImportRecords<T>(List<T> importObjects, string tenantId) where T : IImportRecord
        {
            var importResult = new ImportReturnResult();

            foreach (var record in importObjects)
            {
                try
                {
                    var importedObject = await ImportObject(record, tenantId);
                    // Tenant languages are fetched again for every record. The default language
                    // chooses which translation of the name appears in the messages below.
                    var defaultLanguage = (await _tenantDataService.GetTenantLanguages(Guid.Parse(tenantId))).Where(x => x.Default).FirstOrDefault();

                    // A null result from ImportObject matches neither pattern below, so that
                    // record adds neither a message nor an object.
                    if (importedObject is User user)
                    {
                        if (importedObject != null)
                        {
                            var result = new ImportReturnMessage
                            {
                                MessageType = "Success",
                                Message = $"{user.FirstName[defaultLanguage.Name]} {user.LastName[defaultLanguage.Name]}  successfully imported"
                            };

                            importResult.ImportedObjects.Add(importedObject);
                            importResult.Messages.Add(result);
                        }
                        else
                        {
                            var result = new ImportReturnMessage
                            {
                                MessageType = "Error",
                                Message = $"Failed to create {user.FirstName[defaultLanguage.Name]} {user.LastName[defaultLanguage.Name]}"
                            };

                            importResult.Messages.Add(result);
                        }
                    }

                    if (importedObject is Group group)
                    {
                        if (importedObject != null)
                        {
                            var result = new ImportReturnMessage
                            {
                                MessageType = "Success",
                                Message = $"{group.Name[defaultLanguage.Name]} successfully imported"
                            };

                            importResult.ImportedObjects.Add(importedObject);
                            importResult.Messages.Add(result);
                        }
                        else
                        {
                            var result = new ImportReturnMessage
                            {
                                MessageType = "Error",
                                Message = $"Failed to create {group.Name[defaultLanguage.Name]}"
                            };

                            importResult.Messages.Add(result);
                        }
                    }
                }
                catch (Exception ex)
                {
                    var result = new ImportReturnMessage
                    {
                        MessageType = "Error",
                        Message = $"Error occurred while creating {typeof(T).Name}: {ex.Message}"
                    };

                    importResult.Messages.Add(result);
                }
            }

            return importResult;
        }

        /// <summary>
        /// Loads all users or groups, validates them the same way an import would, and writes only
        /// the valid ones to a new workbook; the invalid results are returned with the file bytes.
        /// Any record type other than UserRecord or GroupRecord throws NotSupportedException before
        /// any data is loaded.
        /// </summary>
        public async Task<(byte[], List<ValidationResult<T>>)> ExportRecords<T>(Guid tenantId) where T : IImportRecord, new()
        {
            IEnumerable<T> records;

            if (typeof(T) == typeof(UserRecord))
            {
                var users = await _userDataService.GetUsersForBulkExport();

                // Cast needs the service to yield items of type T, which this branch has just
                // checked is UserRecord.
                records = users.Cast<T>();
            }
            else if (typeof(T) == typeof(GroupRecord))
            {
                var groups = await _groupDataService.GetGroupsForBulkExport();

                records = groups.Cast<T>();
            }
            else
            {
                throw new NotSupportedException($"Export for {typeof(T).Name} is not supported.");
            }

            var languages = await _tenantDataService.GetTenantLanguages(tenantId);

            // Validation also writes resolved ids onto the exported records, and a user that
            // already exists gets an Information message rather than an error.
            var validationResults = await ValidateImportRecords(records, languages);
            var validRecords = validationResults.Where(r => r.IsValid).Select(r => r.ImportObject).ToList();
            var invalidRecords = validationResults.Where(r => !r.IsValid).ToList();

            using var workbook = new XLWorkbook();
            var worksheet = workbook.Worksheets.Add($"{typeof(T).Name}s");

            var properties = typeof(T).GetProperties();

            int columnIndex = 1;

            foreach (var property in properties)
            {
                // GroupRoleDictionary is let through despite ExcelIgnore, because export writes it
                // as the numbered column pairs that import reads back.
                if (property.GetCustomAttribute<ExcelIgnoreAttribute>() != null && property.Name != "GroupRoleDictionary") continue;

                if (property.PropertyType == typeof(TranslatedProperty))
                {
                    foreach (var language in languages)
                    {
                        worksheet.Cell(1, columnIndex).Value = $"{property.Name}({language.Name})";
                        columnIndex++;
                    }
                }
                else if (property.Name == "GroupRoleDictionary")
                {
                    // The number of pairs comes from the largest dictionary among the valid
                    // records. Counts 2, 0 and 1 give two pairs: GroupReference1, GroupRole1,
                    // GroupReference2 and GroupRole2. With no valid records, DefaultIfEmpty yields
                    // 0 and no pair columns are written.
                    int maxDictionaryCount = validRecords.Select(record => property.GetValue(record) as Dictionary<string, string>).Where(dict => dict != null).Select(dict => dict.Count).DefaultIfEmpty(0).Max();

                    for (int i = 1; i <= maxDictionaryCount; i++)
                    {
                        worksheet.Cell(1, columnIndex).Value = $"GroupReference{i}";
                        columnIndex++;
                        worksheet.Cell(1, columnIndex).Value = $"GroupRole{i}";
                        columnIndex++;
                    }
                }
                else
                {
                    worksheet.Cell(1, columnIndex).Value = property.Name;
                    columnIndex++;
                }
            }

            // Row 1 holds the headers, so data starts at row 2; ClosedXML rows and columns are
            // numbered from 1.
            var rowIndex = 2;

            foreach (var record in validRecords)
            {
                // Each row walks the properties in the same order and with the same skip rule as
                // the header loop, so cells line up under their headers.
                columnIndex = 1;

                foreach (var property in properties)
                {
                    if (property.GetCustomAttribute<ExcelIgnoreAttribute>() != null && property.Name != "GroupRoleDictionary") continue;

                    var value = property.GetValue(record);

                    if (property.PropertyType == typeof(TranslatedProperty))
                    {
                        var translatedProperty = value as TranslatedProperty;

                        foreach (var language in languages)
                        {
                            // A missing translation or a null property writes an empty cell for
                            // that language, which keeps the later columns in place.
                            worksheet.Cell(rowIndex, columnIndex).Value = translatedProperty != null && translatedProperty.ContainsKey(language.Name) ? translatedProperty[language.Name] : string.Empty;
                            columnIndex++;
                        }
                    }
                    else if (property.Name == "GroupRoleDictionary")
                    {
                        var groupRoleDictionary = value as Dictionary<string, string>;

                        if (groupRoleDictionary != null)
                        {
                            // A record with fewer entries than the widest dictionary writes fewer
                            // cells here; entries come out in the dictionary's own enumeration
                            // order.
                            foreach (var groupRole in groupRoleDictionary.Select((value, index) => new { value, index }))
                            {
                                worksheet.Cell(rowIndex, columnIndex).Value = groupRole.value.Key;
                                columnIndex++;
                                worksheet.Cell(rowIndex, columnIndex).Value = groupRole.value.Value;
                                columnIndex++;
                            }
                        }
                    }
                    else
                    {
                        worksheet.Cell(rowIndex, columnIndex).Value = value?.ToString() ?? string.Empty;
                        columnIndex++;
                    }
                }

                rowIndex++;
            }

            // Column widths are sized to the written text before the workbook is saved.
            worksheet.Columns().AdjustToContents();

            using var excelStream = new MemoryStream();

            workbook.SaveAs(excelStream);

            // ToArray copies the saved bytes out, so the stream can be disposed when the method
            // returns.
            return (excelStream.ToArray(), invalidRecords);
        }

        /// <summary>
        /// Builds a workbook with one header row and one example row, using the tenant's languages.
        /// Headers use the same ExcelIgnore skip and per-language expansion as GetExpectedHeaders.
        /// </summary>
        public async Task<byte[]> GenerateImportTemplate<T>(string tenantId) where T : IImportRecord, new()
        {
            using var workbook = new XLWorkbook();

            var worksheet = workbook.Worksheets.Add($"{typeof(T).Name} Import Template");

            var properties = typeof(T).GetProperties();

            var languages = await _tenantDataService.GetTenantLanguages(Guid.Parse(tenantId));

            int columnIndex = 1;

            foreach (var property in properties)
            {
                if (property.GetCustomAttribute<ExcelIgnoreAttribute>() != null) continue;

                if (property.PropertyType == typeof(TranslatedProperty))
                {
                    foreach (var language in languages)
                    {
                        worksheet.Cell(1, columnIndex).Value = $"{property.Name}({language.Name})";
                        columnIndex++;
                    }
                }
                else if (property.Name == "GroupReference" || property.Name == "GroupRole")
                {
                    // A non-ignored property named GroupReference or GroupRole gets a 1 appended
                    // to its header, giving GroupReference1 or GroupRole1, the first numbered pair
                    // the reader looks for.
                    worksheet.Cell(1, columnIndex).Value = property.Name + 1.ToString();
                    columnIndex++;
                }
                else
                {
                    worksheet.Cell(1, columnIndex).Value = property.Name;
                    columnIndex++;
                }
            }

            // A type-specific helper writes the example row; for any other record type the
            // template holds headers only.
            if (typeof(T) == typeof(GroupRecord))
            {
                GenerateGroupData(worksheet, properties, languages);
            }

            if (typeof(T) == typeof(UserRecord))
            {
                GenerateUserData(worksheet, properties, languages);
            }

            using var excelStream = new MemoryStream();

            workbook.SaveAs(excelStream);

            return excelStream.ToArray();
        }

        /// <summary>
        /// Builds the header list the reader requires. For each non-ignored property it adds either
        /// the property name or one Name(language) column per tenant language, in property and
        /// language order, followed by the complete GroupReferenceN/GroupRoleN pairs found in the
        /// actual headers. Because the pairs are copied from the sheet, any number is accepted, but
        /// they must come after the property columns. Example: FirstName as a TranslatedProperty
        /// plus Email, with languages en and fr and pair 1 present, gives FirstName(en),
        /// FirstName(fr), Email, GroupReference1, GroupRole1.
        /// </summary>
        private List<string> GetExpectedHeaders<T>(PropertyInfo[] properties, List<LocalizationModel> languages, List<string> actualHeaders)
        {
            var expectedHeaders = new List<string>();

            foreach (var property in properties)
            {
                if (property.GetCustomAttribute<ExcelIgnoreAttribute>() != null) continue;

                if (property.PropertyType == typeof(TranslatedProperty))
                {
                    foreach (var language in languages)
                    {
                        expectedHeaders.Add($"{property.Name}({language.Name})");
                    }
                }
                else
                {
                    expectedHeaders.Add(property.Name);
                }
            }

            var groupReferenceIndex = 1;

            while (true)
            {
                var groupReferenceHeader = $"GroupReference{groupReferenceIndex}";

                var groupRoleHeader = $"GroupRole{groupReferenceIndex}";

                // A missing half ends the scan, so a later pair after a gap (pairs 1 and 3 without
                // 2) is never reached.
                if (!actualHeaders.Contains(groupReferenceHeader) || !actualHeaders.Contains(groupRoleHeader))
                    break;

                expectedHeaders.Add(groupReferenceHeader);
                expectedHeaders.Add(groupRoleHeader);

                groupReferenceIndex++;
            }

            return expectedHeaders;
        }

        /// <summary>
        /// Validates all records concurrently. The semaphore lets at most 10 ValidateRecord calls
        /// run at once, while Task.WhenAll keeps the results in the same order as the input
        /// records. The release is in finally so that a slot is given back even if validation
        /// throws.
        /// </summary>
        private async Task<List<ValidationResult<T>>> ValidateImportRecords<T>(IEnumerable<T> records, List<LocalizationModel> languages) where T : IImportRecord
        {
            var semaphore = new SemaphoreSlim(10);

            return (await Task.WhenAll(records.Select(async record =>
            {
                await semaphore.WaitAsync();

                try
                {
                    return await ValidateRecord(record, languages);
                }
                finally
                {
                    semaphore.Release();
                }
            }))).ToList();
        }

        /// <summary>
        /// Builds one result per record, with messages collected in this order: organisation
        /// reference, required translations, the user or group checks, then DataAnnotations
        /// attributes. Lookups write resolved ids back onto the record as they succeed.
        /// </summary>
        private async Task<ValidationResult<T>> ValidateRecord<T>(T record, List<LocalizationModel> languages) where T : IImportRecord
        {
            var validationResult = new ValidationResult<T> { ImportObject = record, Messages = new List<ValidationMessage>() };

            try
            {
                var organisationReference = record.GetOrganisationReference();
                var organisationId = await _organisationDataService.GetOrganisationIdByReferenceAsync(organisationReference);

                // A null Guid and an empty Guid both count as not found. The id is set by
                // reflection, and the null-conditional call skips record types that have no
                // OrganisationId property.
                if(organisationId != null && organisationId != Guid.Empty)
                {
                    record.GetType().GetProperty("OrganisationId")?.SetValue(record, organisationId);
                }
                else
                {
                    validationResult.Messages.Add(new ValidationMessage
                    {
                        MessageType = "Error",
                        Message = "No organisation can be found with this reference."
                    });
                }

                // Only default languages are required; other languages may be missing or blank. A
                // null TranslatedProperty value throws here and ends up as the generic error in
                // the catch below, after any messages already added.
                foreach(var translatedProperty in typeof(T).GetProperties().Where(p => p.PropertyType == typeof(TranslatedProperty)))
                {
                    var propValue = (TranslatedProperty)translatedProperty.GetValue(record);

                    foreach(var language in languages)
                    {
                        if(language.Default)
                        {
                            if(!propValue.ContainsKey(language.Name) || string.IsNullOrEmpty(propValue[language.Name]))
                            {
                                validationResult.Messages.Add(new ValidationMessage
                                {
                                    MessageType = "Error",
                                    Message = $"{translatedProperty.Name} is required for language: {language.Name}"
                                });
                            }
                        }
                    }
                }

                // Roles are fetched once per user record and used for both the organisation role
                // and the group roles.
                if (record is UserRecord userRecord)
                {
                    var rolesInOrg = await _roleDataService.GetAllRoles();

                    await ValidateUserRecord(validationResult, userRecord, languages, rolesInOrg);
                }

                // This runs after the organisation step, so GroupRecord.OrganisationId is already
                // set when group types are looked up.
                if (record is GroupRecord groupRecord)
                {
                    await ValidateGroupRecord(validationResult, groupRecord, languages);
                }

                var context = new ValidationContext(record);
                var validationResults = new List<System.ComponentModel.DataAnnotations.ValidationResult>();

                // validateAllProperties makes the Validator check every property's attributes, not
                // only the Required ones.
                Validator.TryValidateObject(record, context, validationResults, validateAllProperties: true);

                foreach (var validationResponse in validationResults)
                {
                    validationResult.Messages.Add(new ValidationMessage
                    {
                        MessageType = "Error",
                        Message = validationResponse.ErrorMessage
                    });
                }
            }
            catch (Exception ex)
            {
                // An exception is logged and turned into one generic Error message, so a failing
                // record never faults the Task.WhenAll batch.
                _logger.LogError(ex, "An error occurred during import validation.");

                validationResult.Messages.Add(new ValidationMessage
                {
                    MessageType = "Error",
                    Message = "An unexpected error occurred during validation. Please try again."
                });
            }

            return validationResult;
        }

        /// <summary>
        /// Looks for an existing user by email first, and by identifier only when email finds
        /// nobody; a match sets UserId so that ImportObject updates instead of creating. It then
        /// resolves the organisation role and each group/role pair into ids. It returns the same
        /// result object it was given.
        /// </summary>
        private async Task<ValidationResult<T>> ValidateUserRecord<T>(ValidationResult<T> validationResult,
            UserRecord userRecord,
            List<LocalizationModel> languages,
            List<Role> rolesInOrg)
        {
            var existingUser = await _userDataService.GetUserByEmail(userRecord.Email);

            if (existingUser != null)
            {
                userRecord.UserId = existingUser.UserId;

                validationResult.Messages.Add(new ValidationMessage
                {
                    MessageType = "Information",
                    Message = $"A user with this email exists. This will update the existing user."
                });
            }

            if (userRecord.UserIdentifier != null && existingUser == null)
            {
                var existingUserId = await _userDataService.GetUserIdByIdentifier(userRecord.UserIdentifier);
                // UserId is overwritten with the lookup result, which is null when no user has
                // this identifier, so ImportObject will create a new user.
                userRecord.UserId = existingUserId;

                if(existingUserId != null)
                {
                    validationResult.Messages.Add(new ValidationMessage
                    {
                        MessageType = "Information",
                        Message = $"A user with this identifier exists. This will update the existing user."
                    });
                }
                else
                {
                    validationResult.Messages.Add(new ValidationMessage
                    {
                        MessageType = "Warning",
                        Message = $"A user with this identifier doesn't exist. Please update or continue to create a new user"
                    });
                }
            }

            // The organisation role is matched by Reference, while the group roles below are
            // matched by display name in any tenant language.
            var roleInOrg = rolesInOrg.FirstOrDefault(x => x.Reference == userRecord.OrganisationRole);

            if (roleInOrg != null)
            {
                userRecord.RoleId = roleInOrg.RoleId;
            }
            else
            {
                validationResult.Messages.Add(new ValidationMessage
                {
                    MessageType = "Error",
                    Message = $"The role '{userRecord.OrganisationRole}' does not exist in the organisation."
                });
            }

            foreach (var kvp in userRecord.GroupRoleDictionary)
            {
                var groupReference = kvp.Key;
                var roleReference = kvp.Value;

                // The first role in list order wins. For example, a role named {en: Tutor} matches
                // GroupRole "Tutor" when the tenant has en. A role whose names are all in
                // languages the tenant lacks never matches.
                var groupRoleId = rolesInOrg.FirstOrDefault(x => languages.Any(l => x.Name.ContainsKey(l.Name) && x.Name[l.Name] == roleReference))?.RoleId;

                if(groupRoleId == null)
                {
                    validationResult.Messages.Add(new ValidationMessage
                    {
                        MessageType = "Error",
                        Message = $"Role with reference {roleReference} doesn't exist or doesn't belong to the user's organisation."
                    });
                }

                // The group is looked up even when the role has failed, so one pair can report two
                // errors.
                var groupId = await _groupDataService.GetGroupIdByReferenceAsync(groupReference);
                
                if(groupId == null)
                {
                    validationResult.Messages.Add(new ValidationMessage
                    {
                        MessageType = "Error",
                        Message = $"Group with reference {groupReference} doesn't exist."
                    });

                }

                // Only pairs with both ids resolved reach GroupRoleIdDictionary. It is keyed by
                // group id, so two references that resolve to the same group keep the later role.
                if(groupId != null && groupRoleId != null)
                {
                    userRecord.GroupRoleIdDictionary[groupId.Value] = groupRoleId;
                }
            }

            return validationResult;
        }

        /// <summary>
        /// Matches GroupTypeName exactly against every translation of the organisation's group
        /// types, with the first match winning. When the organisation has no group types at all, no
        /// message is added and GroupTypeId is left unchanged.
        /// </summary>
        private async Task<ValidationResult<T>> ValidateGroupRecord<T>(ValidationResult<T> validationResult, GroupRecord groupRecord, List<LocalizationModel> languages)
        {
            var groupTypes = await _groupTypeDataService.GetGroupTypes(groupRecord.OrganisationId);

            if (groupTypes.Count > 0)
            {
                var groupType = groupTypes.FirstOrDefault(x => x.Name.Values.Contains(groupRecord.GroupTypeName));

                if (groupType != null)
                {
                    groupRecord.GroupTypeId = groupType.GroupTypeId;
                }
                else
                {
                    validationResult.Messages.Add(new ValidationMessage
                    {
                        MessageType = "Error",
                        Message = $"No group type with this name"
                    });
                }
            }

            return validationResult;
        }

        /// <summary>
        /// Turns one validated record into a stored object and returns what the user or group
        /// service returned. It returns null when the type is not handled or when a user id no
        /// longer loads a user.
        /// </summary>
        private async Task<object> ImportObject<T>(T importObject, string tenantId) where T : IImportRecord
        {
            if (importObject is UserRecord userImport)
            {
                var groups = new List<Group>();

                if(userImport.GroupRoleIdDictionary.Count > 0)
                {
                    foreach(KeyValuePair<Guid, Guid?> group in userImport.GroupRoleIdDictionary)
                    {
                        // Each group is loaded by id and its GroupRoleId set to the validated role
                        // before the group is attached to the user.
                        var mappedGroup = await _groupDataService.GetGroupById(group.Key);
                        mappedGroup.GroupRoleId = group.Value;

                        groups.Add(mappedGroup);
                    }
                }

                // A UserId set during validation means update; if that id no longer loads a user,
                // control falls through to the final return null.
                if (userImport.UserId.HasValue)
                {
                    var existingUserById = await _userDataService.GetUserById(userImport.UserId.Value);

                    if (existingUserById != null)
                    {
                        // Only these fields are copied onto the loaded user, and its Groups list
                        // is replaced by the imported list; other loaded fields stay as they were.
                        existingUserById.OrganisationId = userImport.OrganisationId;
                        existingUserById.FirstName = userImport.FirstName;
                        existingUserById.LastName = userImport.LastName;
                        existingUserById.Email = userImport.Email;
                        existingUserById.RoleId = userImport.RoleId;
                        existingUserById.ExternalIdentifier = userImport.ExternalIdentifier;
                        existingUserById.Groups = groups;

                        return await _userDataService.UpdateUser(userImport.UserId.Value, existingUserById, tenantId, existingUserById.OrganisationId);
                    }
                }
                else
                {
                    // New users are created already marked as Verified.
                    var newUser = new User
                    {
                        OrganisationId = userImport.OrganisationId,
                        FirstName = userImport.FirstName,
                        LastName = userImport.LastName,
                        Email = userImport.Email,
                        RoleId = userImport.RoleId,
                        ExternalIdentifier = userImport.ExternalIdentifier,
                        Verified = true,
                        Groups = groups
                    };

                    return await _userDataService.CreateUser(newUser, "", tenantId, false);
                }
            }
            else if (importObject is GroupRecord group)
            {
                // Group records are never matched to existing groups, so every imported group row
                // creates a new group that starts unarchived, not integrated, with no users and no
                // role.
                var newGroup = new Group
                {
                    OrganisationId = group.OrganisationId,
                    GroupTypeId = group.GroupTypeId,
                    Name = group.Name,
                    Description = group.Description,
                    StartDate = group.StartDate,
                    EndDate = group.EndDate,
                    Archived = false,
                    Integrated = false,
                    Users = new List<User>(),
                    Role = null
                };

                return await _groupDataService.CreateGroup(newGroup, tenantId);
            }

            // Any other record type yields null.
            return null;
        }

        /// <summary>
        /// Writes an example group into row 2 under the headers GenerateImportTemplate has already
        /// written. It walks the same properties with the same ExcelIgnore skip, so each value
        /// lands in its header's column. The example dates are relative to now: seven and thirty
        /// days ahead.
        /// </summary>
        private void GenerateGroupData(IXLWorksheet worksheet, PropertyInfo[] properties, List<LocalizationModel> languages)
        {
            var columnIndex = 1;

            var exampleGroup = new GroupRecord
            {
                Name = new TranslatedProperty(),
                Description = new TranslatedProperty(),
                StartDate = DateTimeOffset.Now.AddDays(7),
                EndDate = DateTimeOffset.Now.AddDays(30),
                OrgReference = "OrgRef1",
                GroupTypeName = "group"
            };

            foreach (var language in languages)
            {
                exampleGroup.Name[language.Name] = $"Example Group ({language.Name})";
                exampleGroup.Description[language.Name] = $"This is an example group ({language.Name})";
            }

            columnIndex = 1;

            foreach (var property in properties)
            {
                if (property.GetCustomAttribute<ExcelIgnoreAttribute>() != null) continue;

                var value = property.GetValue(exampleGroup);

                // A nullable DateTimeOffset that has a value boxes to a plain DateTimeOffset, so
                // both date property kinds match the date branch below and are written as
                // yyyy-MM-dd text.
                if (value is TranslatedProperty translatedProperty)
                {
                    foreach (var language in languages)
                    {
                        worksheet.Cell(2, columnIndex).Value = translatedProperty[language.Name];
                        columnIndex++;
                    }
                }
                else if (value is DateTimeOffset dateTimeOffset)
                {
                    worksheet.Cell(2, columnIndex).Value = dateTimeOffset.ToString("yyyy-MM-dd");
                    columnIndex++;
                }
                else
                {
                    // Convert.ToString turns null into an empty string, so unset properties give
                    // blank cells.
                    worksheet.Cell(2, columnIndex).Value = Convert.ToString(value);
                    columnIndex++;
                }
            }
        }

        /// <summary>
        /// Writes an example user into row 2 in the header row's column order, then appends one
        /// GroupReference1/GroupRole1 pair, with both header and value, after the last property
        /// column. There is no date branch here, so every non-translated value goes through
        /// Convert.ToString.
        /// </summary>
        private void GenerateUserData(IXLWorksheet worksheet, PropertyInfo[] properties, List<LocalizationModel> languages)
        {
            var columnIndex = 1;

            var exampleUser = new UserRecord
            {
                UserIdentifier = "JohnDoe123",
                FirstName = new TranslatedProperty(),
                LastName = new TranslatedProperty(),
                Email = "john.doe@example.com",
                OrgReference = "OrgRef1",
                OrganisationRole = "Student",
                ExternalIdentifier = "ExtId123"
            };

            foreach (var language in languages)
            {
                exampleUser.FirstName[language.Name] = $"John ({language.Name})";
                exampleUser.LastName[language.Name] = $"Doe ({language.Name})";
            }
            
            columnIndex = 1;

            foreach (var property in properties)
            {
                if (property.GetCustomAttribute<ExcelIgnoreAttribute>() != null) continue;

                var value = property.GetValue(exampleUser);

                if (value is TranslatedProperty translatedProperty)
                {
                    foreach (var language in languages)
                    {
                        worksheet.Cell(2, columnIndex).Value = translatedProperty[language.Name];
                        columnIndex++;
                    }
                }
                else
                {
                    worksheet.Cell(2, columnIndex).Value = Convert.ToString(value);
                    columnIndex++;
                }
            }

            // columnIndex is one past the last property column at this point, so the pair adds two
            // new columns instead of overwriting existing ones.
            worksheet.Cell(1, columnIndex).Value = "GroupReference1";
            worksheet.Cell(2, columnIndex).Value = "GroupRef1";
            columnIndex++;

            worksheet.Cell(1, columnIndex).Value = "GroupRole1";
            worksheet.Cell(2, columnIndex).Value = "Student";
        }
    }
}
