/*
 * Declares settable MAC, entry-code and counter state; MacCounter is an int, but the MAC method
 * takes the counter as a string.
 */
namespace MelveDex.Plugin.Verifone.Point.Standard
{
    internal interface IVerifonePoint
    {
        string EntryCode { get; set; }

        string MAC { get; set; }

        int MacCounter { get; set; }

        string MacLabel { get; set; }

        int IncrAndReturnCounter();

        string CalculateMacOfCounterReturnBase64String(string counter);
    }
}
