// Stands in for the host's library MelveDex.Domain: only the members the plug-in reads.
namespace MelveDex.Domain
{
    public enum TenderType
    {
        Credit,
        Debit,
        Gift,
        EBT,
        EBTCash,
        FSA
    }

    public enum EntryMethod
    {
        Any,
        Insert,
        Swipe,
        Tap
    }

    public class AmountBreakdown
    {
        public decimal TotalAmount { get; set; }

        public decimal CashbackAmount { get; set; }

        public decimal TipAmount { get; set; }
    }

    public class OriginalIds
    {
        public string EFTTransactionId { get; set; }
    }

    public class BaseRequest
    {
        public TenderType TenderType { get; set; }
    }

    public class PurchaseRequest : BaseRequest
    {
        public AmountBreakdown AmountBreakdown { get; set; }

        public bool ManualEntry { get; set; }

        public bool ForceFlag { get; set; }

        public string Token { get; set; }
    }

    public class FinalizePreAuthRequest : BaseRequest
    {
        public AmountBreakdown AmountBreakdown { get; set; }

        public bool ManualEntry { get; set; }

        public OriginalIds OriginalIds { get; set; }
    }

    public class RefundRequest : BaseRequest
    {
        public AmountBreakdown AmountBreakdown { get; set; }

        public bool ManualEntry { get; set; }

        public bool ForceFlag { get; set; }

        public string Token { get; set; }

        public OriginalIds OriginalIds { get; set; }
    }

    public class VoidRequest : BaseRequest
    {
        public OriginalIds OriginalIds { get; set; }
    }

    public class Notification
    {
        public string DisplayText { get; set; }

        public string DisplayTextDetails1 { get; set; }

        public string DisplayTextDetails2 { get; set; }

        public EntryMethod EntryMethod { get; set; }
    }
}
