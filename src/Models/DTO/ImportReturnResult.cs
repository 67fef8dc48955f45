/*
 * The outcome of ImportRecords: the imported objects plus messages whose type is free text. Both
 * lists start empty, so adding to them needs no null check.
 */
using System.Collections.Generic;

namespace Administration.Data.Models.DTO
{
    public class ImportReturnResult
    {
        public List<object> ImportedObjects { get; set; } = new List<object>();
        public List<ImportReturnMessage> Messages { get; set; } = new List<ImportReturnMessage>();
    }

    public class ImportReturnMessage
    {
        public string MessageType { get; set; }
        public string Message { get; set; }
    }
}
