// Stands in for the host's library MelveDex.Domain.EFT: only the members the plug-in uses.
using System;

namespace MelveDex.Domain.EFT
{
    public enum ReceiptType
    {
        DaySummary,
        Transaction
    }

    public enum ParamName
    {
        TransactionId
    }

    public class EFTException : Exception
    {
        public enum EFTErrorCode
        {
            FileIO
        }

        public EFTErrorCode ErrorCode { get; }

        public EFTException(EFTErrorCode errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }
    }

    public class EFTArgumentException : EFTException
    {
        public ParamName ParamName { get; }

        public EFTArgumentException(EFTErrorCode errorCode, ParamName paramName, string message) : base(errorCode, message)
        {
            ParamName = paramName;
        }
    }
}
