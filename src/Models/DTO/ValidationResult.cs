/*
 * One row's validation outcome. IsValid is false only when a message's type equals "Error"
 * exactly, so other types such as "Warning" leave the row valid. Messages has no default value, so
 * it must be set before IsValid is read.
 */
using System.Collections.Generic;
using System.Linq;

namespace Administration.Data.Models.DTO
{
    public class ValidationResult<T>
    {
        public T ImportObject { get; set; }
        public List<ValidationMessage> Messages { get; set; }
        public bool IsValid => !Messages.Any(m => m.MessageType == "Error");
    }

    public class ValidationMessage
    {
        public string MessageType { get; set; }
        public string Message { get; set; }
    }
}
