/*
 * Declares the command names as an internal enum with no explicit values, so members number from
 * zero in listed order, and inserting or reordering one renumbers all that follow.
 */
namespace MelveDex.Plugin.Verifone.Point.Standard
{
    internal enum CommandTypes
    {
        /// <summary>
        /// CANCEL is first, so it has value zero, the default of any unassigned CommandTypes
        /// variable.
        /// </summary>
        CANCEL,
        REGISTER,
        REGISTER_ENCRYPTION,
        UNREGISTER,
        UNREGISTERALL,
        TEST_MAC,
        START,
        FINISH,
        CAPTURE,
        AUTH,
        CREDIT,
        VOID,
        ADD,
        BALANCE,
        LAST_TRAN,
        BCCONFIG,
        BARCODESYNC_STOP,
        SCAN,
        GET_PARM,
        TRANSEARCH,
        STATUS,
        REMOVE,
        REMOVEALL,
        SHOW,
        OVERRIDE,
        VERSION,
        SIGNATURE,
        ACTIVATE,
        ADD_VALUE,
        GIFT_CLOSE,
        DEACTIVATE,
        GET_CARD_DATA,
        DAYSUMMARY,
        PRESETTLEMENT,
        EMAIL,
        LOYALTY
    }
}
