/*
 * Lists uppercase element names as an internal enum whose members have no explicit values, so each
 * is numbered by its position from zero.
 */
namespace MelveDex.Plugin.Verifone.Point.Standard
{
    internal enum XDocumentElements
    {
        TRANSACTION,
        FUNCTION_TYPE,
        COMMAND,
        MAC,
        MAC_LABEL,
        RUNNING_SUB_TOTAL,
        RUNNING_TRANS_AMOUNT,
        RUNNING_TAX_AMOUNT,
        LINE_ITEMS,
        MERCHANDISE,
        UNIT_PRICE,
        DESCRIPTION,
        LINE_ITEM_ID,
        EXTENDED_PRICE,
        QUANTITY,
        OFFER,
        TYPE,
        OFFER_AMOUNT,
        OFFER_LINE_ITEM,
        RESPONSE,
        RESPONSE_TEXT,
        RESULT,
        RESULT_CODE,
        TERMINATION_STATUS,

        /// <summary>
        /// COUNTER comes after the 24 members above it, so its value is 24 unless members are
        /// inserted before it.
        /// </summary>
        COUNTER
    }
}
