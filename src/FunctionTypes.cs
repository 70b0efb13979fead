/*
 * Lists function-type names as an internal enum, with SECONDARYPORT first at value zero.
 */
namespace MelveDex.Plugin.Verifone.Point.Standard
{
    internal enum FunctionTypes
    {
        SECONDARYPORT,
        SECURITY,
        SESSION,
        PAYMENT,
        LINE_ITEM,
        REPORT,
        BARCODE,
        DEVICE
    }
}
