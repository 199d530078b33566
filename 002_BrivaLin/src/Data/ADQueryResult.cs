/*
 * Outcome of a directory query: success flag, message and untyped result list, starting as failed,
 * empty message and an empty, non-null list.
 */
using System.Collections.Generic;

namespace BrivaLin.Data
{
    public class ADQueryResult
    {
        public ADQueryResult()
        {
            Success = false;
            Message = string.Empty;
            ResultList = new List<object>();
        }

        public bool Success { get; set; }
        public List<object> ResultList { get; set; }
        public string Message { get; set; }
    }
}
