// A short example host: creates the plug-in for a fixed terminal id, with the terminal's address,
// ports and encryption from the environment, runs one command and prints what comes back.
using System;
using System.Globalization;
using MelveDex.Domain;
using MelveDex.Domain.EFT;
using MelveDex.Plugin.Verifone.Point.Standard;

// Returns the environment variable when it is set and the default only when it is unset (null).
string Setting(string name, string defaultValue) => Environment.GetEnvironmentVariable(name) ?? defaultValue;
// Gives defaultValue when fewer than index + 1 arguments were passed. For example, "refund 5"
// leaves the tender at "Credit" and the original id at null.
string Arg(int index, string defaultValue = null) => args.Length > index ? args[index] : defaultValue;
// The amount is always args[1], parsed with the invariant culture, so "12.50" reads as twelve and
// a half on any machine locale. A missing or non-numeric amount throws, and the catch below
// reports it.
AmountBreakdown Amount() => new AmountBreakdown { TotalAmount = decimal.Parse(args[1], CultureInfo.InvariantCulture) };
// Case is ignored, so "debit" selects TenderType.Debit. An unknown name throws ArgumentException.
TenderType Tender(int index) => Enum.Parse<TenderType>(Arg(index, "Credit"), true);
OriginalIds Ids(string id) => new OriginalIds { EFTTransactionId = id };

// int.Parse and bool.Parse run here, before the try block, so a malformed port or encryption
// variable ends the program with an unhandled exception rather than a printed message.
var plugin = new VerifonePointPlugin("example",
    Setting("VERIFONE_ADDRESS", "127.0.0.1"),
    int.Parse(Setting("VERIFONE_MAIN_PORT", "5015")),
    int.Parse(Setting("VERIFONE_SECONDARY_PORT", "5016")),
    false,
    bool.Parse(Setting("VERIFONE_ENCRYPTION", "false")));
try
{
    // With no arguments, Arg(0) is null and falls to the usage text. "finalize" goes through
    // PreAuthAsync with a FinalizePreAuthRequest rather than a separate method. Each result is
    // boxed as object so one WriteLine prints both XML replies and plain strings.
    object result = Arg(0) switch
    {
        "pair" => await plugin.PairAsync(args[1]),
        "purchase" => await plugin.PurchaseAsync(new PurchaseRequest { AmountBreakdown = Amount(), TenderType = Tender(2) }),
        "preauth" => await plugin.PreAuthAsync(new PurchaseRequest { AmountBreakdown = Amount() }),
        "finalize" => await plugin.PreAuthAsync(new FinalizePreAuthRequest { AmountBreakdown = Amount(), OriginalIds = Ids(args[2]), TenderType = Tender(3) }),
        "refund" => await plugin.RefundAsync(new RefundRequest { AmountBreakdown = Amount(), TenderType = Tender(2), OriginalIds = Ids(Arg(3)) }),
        "void" => await plugin.VoidAsync(new VoidRequest { OriginalIds = Ids(args[1]), TenderType = Tender(2) }),
        "status" => await plugin.StatusAsync(),
        "cancel" => await plugin.CancelAsync(),
        "signature" => await plugin.SignatureAsync(args[1]),
        "last" => await plugin.LastTransactionAsync(),
        "carddata" => await plugin.GetCardDataAsync(new Notification { DisplayText = args[1], EntryMethod = Enum.Parse<EntryMethod>(Arg(2, "Any"), true) }),
        "report" => await plugin.ReportAsync(Enum.Parse<ReceiptType>(args[1], true), int.Parse(args[2]), Arg(3)),
        _ => "Commands: pair CODE, purchase AMOUNT [TENDER], preauth AMOUNT, finalize AMOUNT CTROUTD [TENDER], refund AMOUNT [TENDER] [CTROUTD], "
            + "void CTROUTD [TENDER], status, cancel, signature TEXT, last, carddata TEXT [METHOD], report TYPE DAYS [DETAILS]"
    };
    Console.WriteLine(result);
}
catch (Exception exception)
{
    // Only the message is printed, so a failed command still lets the program end normally.
    Console.WriteLine(exception.Message);
}
