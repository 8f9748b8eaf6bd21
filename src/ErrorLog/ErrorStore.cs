/*
 * Keeps one process-wide list of error codes. Record appends a code, or clears the list when given
 * ERROR_NONE, and returns the new count. GetFirstError returns the oldest code still recorded, or
 * 0 when the list is empty.
 */
using System;
using System.Collections.Generic;
namespace ErrorLog
{
    internal static class ErrorStore
    {
        // error code list
        static private List<ErrorCode> errorCodeList;

        static ErrorStore()
        {
            errorCodeList = new List<ErrorCode>();
        }

        // Record
        internal static Int64 Record(ErrorCode errorCode)
        {
            if (errorCode == ErrorCode.ERROR_NONE)
                errorCodeList.Clear();
            else
                errorCodeList.Add(errorCode);

            return errorCodeList.Count;
        }

        // GetFirstError
        internal static Int64 GetFirstError()
        {
            if (errorCodeList.Count > 0)
                return (Int32)errorCodeList[0];
            else
                return 0;// no error
        }
    }
}
