/*
 * Generic operation outcome with success flag, code, message and untyped data; starts failed,
 * empty message, null Code and Data.
 */
using System;

namespace BrivaLin.Data
{
    public class ResultObject
    {
        public ResultObject()
        {
            Success = false;
            Message = String.Empty;
            Data = null;
        }

        public bool Success { get; set; }
        public string Code { get; set; }
        public string Message { get; set; }
        public object Data { get; set; }
    }
}
