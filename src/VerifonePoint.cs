/*
 * Builds a table from integer status codes to fixed display texts, and keeps a small set of
 * persisted values: an entry code, a MAC label, a Base64 MAC key and a counter. Every property on
 * VerifonePoint goes straight through an injected key-value store on both get and set, so no value
 * is cached between calls and each instance sees what any other writer last stored. The counter
 * and the key combine in a two-step sequence: IncrAndReturnCounter bumps and persists the counter,
 * and CalculateMacOfCounterReturnBase64String signs a counter string with HMAC-SHA256 keyed by the
 * decoded MAC value. The status table is built in memory only and shares no state with the store.
 */
using System;
using System.Collections.Generic;
using System.Text;
using MelveDex.Core;
using MelveDex.Domain;

namespace MelveDex.Plugin.Verifone.Point.Standard
{
    /// <summary>
    /// Holds the status-code table; each new instance rebuilds the whole list from scratch in its
    /// constructor, so instances share nothing and changes to one list do not reach another.
    /// </summary>
    class StatusData
    {
        /// <summary>
        /// Kept as a list of pairs rather than a dictionary, so finding a code means a linear scan;
        /// keys in the shown entries are unique and added in ascending order, running 0 to 130 and
        /// then 138 to 169 with no entries for 131 through 137.
        /// </summary>
        public List<KeyValuePair<int, string>> SecondaryData;
        /// <summary>
        /// Fills the table in ascending code order; anything that searches it by code or by text
        /// depends on this order, because a search by text returns the first matching pair.
        /// </summary>
        public StatusData()
        {
            SecondaryData = new List<KeyValuePair<int, string>>();
            // Code 0 is the completion text, while every other entry is an in-progress, captured,
            // request or error step.
            SecondaryData.Add(new KeyValuePair<int, string>(0, "TRANSACTION COMPLETED"));
            SecondaryData.Add(new KeyValuePair<int, string>(1, "PROCESSING PLEASE WAIT"));
            SecondaryData.Add(new KeyValuePair<int, string>(2, "CAPTURING CARD DETAILS"));
            SecondaryData.Add(new KeyValuePair<int, string>(3, "CAPTURING PIN DETAILS"));
            // The same text appears again under code 36, so a reverse search from this text to a
            // code finds 4 first and never reaches 36.
            SecondaryData.Add(new KeyValuePair<int, string>(4, "CAPTURING SPLIT TENDER AMOUNT"));
            SecondaryData.Add(new KeyValuePair<int, string>(5, "CAPTURING TENDER/PAYMENT TYPE"));
            SecondaryData.Add(new KeyValuePair<int, string>(6, "CAPTURING CASH BACK"));
            SecondaryData.Add(new KeyValuePair<int, string>(7, "CAPTURING ACCOUNT NUMBER"));
            SecondaryData.Add(new KeyValuePair<int, string>(8, "CAPTURING EXPIRY"));
            SecondaryData.Add(new KeyValuePair<int, string>(9, "CAPTURING CVV"));
            SecondaryData.Add(new KeyValuePair<int, string>(10, "CAPTURING ZIP CODE"));
            SecondaryData.Add(new KeyValuePair<int, string>(11, "CAPTURING CASH BACK AMOUNT"));
            SecondaryData.Add(new KeyValuePair<int, string>(12, "IN LINE ITEM"));
            SecondaryData.Add(new KeyValuePair<int, string>(13, "CANCELLED BY POS"));
            SecondaryData.Add(new KeyValuePair<int, string>(14, "POS WAS DISCONNECTED"));
            SecondaryData.Add(new KeyValuePair<int, string>(15, "REBOOTING DEVICE"));
            SecondaryData.Add(new KeyValuePair<int, string>(16, "CAPTURING PAN CVV EXPIRY"));
            SecondaryData.Add(new KeyValuePair<int, string>(17, "PAN CVV EXPIRY CAPTURED"));
            SecondaryData.Add(new KeyValuePair<int, string>(18, "CAPTURING CVV EXPIRY"));
            SecondaryData.Add(new KeyValuePair<int, string>(19, "CVV EXPIRY CAPTURED"));
            SecondaryData.Add(new KeyValuePair<int, string>(20, "CARD DETAILS CAPTURED"));
            SecondaryData.Add(new KeyValuePair<int, string>(21, "PIN DETAILS CAPTURED"));
            SecondaryData.Add(new KeyValuePair<int, string>(22, "SPLIT TENDER CAPTURED"));
            SecondaryData.Add(new KeyValuePair<int, string>(23, "TENDER TYPE CAPTURED"));
            SecondaryData.Add(new KeyValuePair<int, string>(24, "CASHBACK CAPTURED"));
            SecondaryData.Add(new KeyValuePair<int, string>(25, "ACCOUNT NUM CAPTURED"));
            SecondaryData.Add(new KeyValuePair<int, string>(26, "EXPIRY CAPTURED"));
            // A few texts, here and elsewhere in the table, end with a space; an exact string
            // comparison against them only matches if the other side has that space too.
            SecondaryData.Add(new KeyValuePair<int, string>(27, "CVV CAPTURED "));
            SecondaryData.Add(new KeyValuePair<int, string>(28, "ZIP CODE CAPTURED"));
            SecondaryData.Add(new KeyValuePair<int, string>(29, "CASHBACK AMOUNT CAPTURED"));
            SecondaryData.Add(new KeyValuePair<int, string>(30, "CAPTURING CASHBACK PERCENTAGE"));
            SecondaryData.Add(new KeyValuePair<int, string>(31, "CASHBACK PERCENTAGE CAPTURED "));
            SecondaryData.Add(new KeyValuePair<int, string>(32, "CAPTURING TIP"));
            SecondaryData.Add(new KeyValuePair<int, string>(33, "TIP CAPTURED"));
            SecondaryData.Add(new KeyValuePair<int, string>(34, "CAPTURING TIP AMOUNT"));
            SecondaryData.Add(new KeyValuePair<int, string>(35, "TIP AMOUNT CAPTURED"));
            SecondaryData.Add(new KeyValuePair<int, string>(36, "CAPTURING SPLIT TENDER AMOUNT"));
            SecondaryData.Add(new KeyValuePair<int, string>(37, "SPLIT TENDER AMOUNT CAPTURED "));
            SecondaryData.Add(new KeyValuePair<int, string>(38, "CAPTURING AMOUNT CONFIRMATION"));
            SecondaryData.Add(new KeyValuePair<int, string>(39, "AMOUNT CONFIRMATION CAPTURED"));
            SecondaryData.Add(new KeyValuePair<int, string>(40, "CAPTURING DCC FLAG SELECTION "));
            SecondaryData.Add(new KeyValuePair<int, string>(41, "DCC FLAG SELECTION CAPTURED "));
            SecondaryData.Add(new KeyValuePair<int, string>(42, "CAPTURING GIFT PIN"));
            SecondaryData.Add(new KeyValuePair<int, string>(43, "CAPTURED GIFT PIN"));
            SecondaryData.Add(new KeyValuePair<int, string>(44, "CAPTURING EBT TYPE"));
            SecondaryData.Add(new KeyValuePair<int, string>(45, "CAPTURED EBT TYPE"));
            SecondaryData.Add(new KeyValuePair<int, string>(46, "CAPTURING LOYALTY"));
            SecondaryData.Add(new KeyValuePair<int, string>(47, "LOYALTY CAPTURED"));
            SecondaryData.Add(new KeyValuePair<int, string>(48, "CAPTURING EMAIL"));
            SecondaryData.Add(new KeyValuePair<int, string>(49, "EMAIL CAPTURED"));
            SecondaryData.Add(new KeyValuePair<int, string>(50, "CAPTURING SIGNATURE"));
            SecondaryData.Add(new KeyValuePair<int, string>(51, "SIGNATURE CAPTURED"));
            SecondaryData.Add(new KeyValuePair<int, string>(52, "SHOWING CARD REMOVE SCREEN"));
            SecondaryData.Add(new KeyValuePair<int, string>(53, "REMOVE INSERTED CARD"));
            SecondaryData.Add(new KeyValuePair<int, string>(54, "CAPTURING CUST QUESTION"));
            SecondaryData.Add(new KeyValuePair<int, string>(55, "CUST QUESTION CAPTURED"));
            SecondaryData.Add(new KeyValuePair<int, string>(56, "CAPTURING CUST SURVEY"));
            SecondaryData.Add(new KeyValuePair<int, string>(57, "CUST SURVEY CAPTURED"));
            SecondaryData.Add(new KeyValuePair<int, string>(58, "CAPTURING CHARITY DONATION"));
            SecondaryData.Add(new KeyValuePair<int, string>(59, "CHARITY DONATION CAPTURED"));
            SecondaryData.Add(new KeyValuePair<int, string>(60, "CAPTURING CUSTOMER BUTTON "));
            SecondaryData.Add(new KeyValuePair<int, string>(61, "CUSTOMER BUTTON CAPTURED"));
            SecondaryData.Add(new KeyValuePair<int, string>(62, "SHOWING QR CODE SCREEN"));
            SecondaryData.Add(new KeyValuePair<int, string>(63, "PRESSED BUTTON ON QR SCREEN"));
            SecondaryData.Add(new KeyValuePair<int, string>(64, "CAPTURING CUSTOMER CHECKBOX"));
            SecondaryData.Add(new KeyValuePair<int, string>(65, "CUSTOMER CHECKBOX CAPTURED"));
            SecondaryData.Add(new KeyValuePair<int, string>(66, "SHOWING DISPLAY MESSAGE"));
            SecondaryData.Add(new KeyValuePair<int, string>(67, "PRESSED BUTTON ON DISPLAY MESSAGE"));
            SecondaryData.Add(new KeyValuePair<int, string>(68, "SHOWING DISPLAY IMAGE"));
            SecondaryData.Add(new KeyValuePair<int, string>(69, "PRESSED BUTTON ON DISPLAY IMAGE"));
            SecondaryData.Add(new KeyValuePair<int, string>(70, "DISPLAYING VERSION"));
            SecondaryData.Add(new KeyValuePair<int, string>(71, "VERSION DISPLAYED"));
            SecondaryData.Add(new KeyValuePair<int, string>(72, "CAPTURING PROVISION PASS"));
            SecondaryData.Add(new KeyValuePair<int, string>(73, "PROVISION PASS CAPTURED"));
            SecondaryData.Add(new KeyValuePair<int, string>(74, "CAPTURING PROMPT CONFIRMATION"));
            SecondaryData.Add(new KeyValuePair<int, string>(75, "PROMPT CONFIRMATION CAPTURED "));
            SecondaryData.Add(new KeyValuePair<int, string>(76, "CAPTURING TRURATING SURVEY"));
            SecondaryData.Add(new KeyValuePair<int, string>(77, "TRURATING SURVEY CAPTURED"));
            SecondaryData.Add(new KeyValuePair<int, string>(78, "DISPLAYING TRURATING ACK SCREEN"));
            SecondaryData.Add(new KeyValuePair<int, string>(79, "TRURATING ACK SCREEN DISPLAYED "));
            SecondaryData.Add(new KeyValuePair<int, string>(80, "CAPTURING CREDIT APP PROMPT1"));
            SecondaryData.Add(new KeyValuePair<int, string>(81, "CAPTURING CREDIT APP PROMPT2"));
            SecondaryData.Add(new KeyValuePair<int, string>(82, "CAPTURING CREDIT APP PROMPT3"));
            SecondaryData.Add(new KeyValuePair<int, string>(83, "CAPTURING CREDIT APP PROMPT4"));
            SecondaryData.Add(new KeyValuePair<int, string>(84, "CAPTURING CREDIT APP PROMPT5"));
            SecondaryData.Add(new KeyValuePair<int, string>(85, "CAPTURING CREDIT APP PROMPT6 "));
            SecondaryData.Add(new KeyValuePair<int, string>(86, "CAPTURING CREDIT APP PROMPT7"));
            SecondaryData.Add(new KeyValuePair<int, string>(87, "CAPTURING CREDIT APP PROMPT8 "));
            SecondaryData.Add(new KeyValuePair<int, string>(88, "CAPTURING CREDIT APP PROMPT9"));
            SecondaryData.Add(new KeyValuePair<int, string>(89, "CAPTURING CREDIT APP PROMPT10"));
            SecondaryData.Add(new KeyValuePair<int, string>(90, "CREDIT APP PROMPT1 CAPTURED"));
            SecondaryData.Add(new KeyValuePair<int, string>(91, "CREDIT APP PROMPT2 CAPTURED"));
            SecondaryData.Add(new KeyValuePair<int, string>(92, "CREDIT APP PROMPT3 CAPTURED"));
            SecondaryData.Add(new KeyValuePair<int, string>(93, "CREDIT APP PROMPT4 CAPTURED"));
            SecondaryData.Add(new KeyValuePair<int, string>(94, "CREDIT APP PROMPT5 CAPTURED"));
            SecondaryData.Add(new KeyValuePair<int, string>(95, "CREDIT APP PROMPT6 CAPTURED"));
            SecondaryData.Add(new KeyValuePair<int, string>(96, "CREDIT APP PROMPT7 CAPTURED"));
            SecondaryData.Add(new KeyValuePair<int, string>(97, "CREDIT APP PROMPT8 CAPTURED"));
            SecondaryData.Add(new KeyValuePair<int, string>(98, "CREDIT APP PROMPT9 CAPTURED"));
            SecondaryData.Add(new KeyValuePair<int, string>(99, "CREDIT APP PROMPT10 CAPTURED"));
            SecondaryData.Add(new KeyValuePair<int, string>(100, "CREDIT APP HOST REQUEST"));
            SecondaryData.Add(new KeyValuePair<int, string>(101, "SENDING HOST REQUEST"));
            SecondaryData.Add(new KeyValuePair<int, string>(102, "SENDING TOKEN QUERY REQUEST "));
            SecondaryData.Add(new KeyValuePair<int, string>(103, "SENDING DCC LOOK UP REQUEST "));
            SecondaryData.Add(new KeyValuePair<int, string>(104, "SENDING EMV VOID REVERSAL REQUEST"));
            SecondaryData.Add(new KeyValuePair<int, string>(105, "SENDING TOR REQUEST"));
            SecondaryData.Add(new KeyValuePair<int, string>(106, "SENDING EMV ADMIN REQUEST"));
            SecondaryData.Add(new KeyValuePair<int, string>(107, "SENDING TRURATING HOST REQUEST"));
            SecondaryData.Add(new KeyValuePair<int, string>(108, "RECEIVED HOST RESPONSE"));
            SecondaryData.Add(new KeyValuePair<int, string>(109, "CONNECTION TIME OUT"));
            SecondaryData.Add(new KeyValuePair<int, string>(110, "RESPONSE TIME OUT"));
            SecondaryData.Add(new KeyValuePair<int, string>(111, "TRYING ON PRIMARY URL"));
            SecondaryData.Add(new KeyValuePair<int, string>(112, "TRYING ON SECONDARY URL"));
            SecondaryData.Add(new KeyValuePair<int, string>(113, "HOST UNAVAILABLE"));
            SecondaryData.Add(new KeyValuePair<int, string>(114, "FRAMING HOST REQUEST"));
            SecondaryData.Add(new KeyValuePair<int, string>(115, "FRAMING HOST RESPONSE"));
            SecondaryData.Add(new KeyValuePair<int, string>(116, "STORING SAF RECORD"));
            SecondaryData.Add(new KeyValuePair<int, string>(117, "SAF RECORD STORED"));
            SecondaryData.Add(new KeyValuePair<int, string>(118, "PROCESSING SAF QUERY"));
            SecondaryData.Add(new KeyValuePair<int, string>(119, "PROCESSING SAF REMOVE"));
            SecondaryData.Add(new KeyValuePair<int, string>(120, "BAD CARD READ "));
            SecondaryData.Add(new KeyValuePair<int, string>(121, "INVALID CARD DATA"));
            SecondaryData.Add(new KeyValuePair<int, string>(122, "INVALID USER DATA "));
            SecondaryData.Add(new KeyValuePair<int, string>(123, "READING EMV CARD"));
            SecondaryData.Add(new KeyValuePair<int, string>(124, "FALLBACK OCCURRED"));
            SecondaryData.Add(new KeyValuePair<int, string>(125, "TIMEOUT ON CARD READ SCREEN "));
            SecondaryData.Add(new KeyValuePair<int, string>(126, "BUTTON SELECTED"));
            SecondaryData.Add(new KeyValuePair<int, string>(127, "BUTTON DESELECTED"));
            SecondaryData.Add(new KeyValuePair<int, string>(128, "FRAMING POS RESPONSE WITH RECEIPT"));
            SecondaryData.Add(new KeyValuePair<int, string>(129, "FRAMING POS RESPONSE WITHOUT RECEIPT"));
            SecondaryData.Add(new KeyValuePair<int, string>(130, "CUSTOMER SKIPPED THE STEP"));
            // From here to the end the texts alternate by parity: each even code maps to
            // PROCESSING and each odd code to PROCESSED, so the code itself, not the text, tells
            // these entries apart; 150, 152 and 166 carry a trailing space in their text.
            SecondaryData.Add(new KeyValuePair<int, string>(138, "PROCESSING"));
            SecondaryData.Add(new KeyValuePair<int, string>(139, "PROCESSED"));
            SecondaryData.Add(new KeyValuePair<int, string>(140, "PROCESSING"));
            SecondaryData.Add(new KeyValuePair<int, string>(141, "PROCESSED"));
            SecondaryData.Add(new KeyValuePair<int, string>(142, "PROCESSING"));
            SecondaryData.Add(new KeyValuePair<int, string>(143, "PROCESSED"));
            SecondaryData.Add(new KeyValuePair<int, string>(144, "PROCESSING"));
            SecondaryData.Add(new KeyValuePair<int, string>(145, "PROCESSED"));
            SecondaryData.Add(new KeyValuePair<int, string>(146, "PROCESSING"));
            SecondaryData.Add(new KeyValuePair<int, string>(147, "PROCESSED"));
            SecondaryData.Add(new KeyValuePair<int, string>(148, "PROCESSING"));
            SecondaryData.Add(new KeyValuePair<int, string>(149, "PROCESSED"));
            SecondaryData.Add(new KeyValuePair<int, string>(150, "PROCESSING "));
            SecondaryData.Add(new KeyValuePair<int, string>(151, "PROCESSED"));
            SecondaryData.Add(new KeyValuePair<int, string>(152, "PROCESSING "));
            SecondaryData.Add(new KeyValuePair<int, string>(153, "PROCESSED"));
            SecondaryData.Add(new KeyValuePair<int, string>(154, "PROCESSING"));
            SecondaryData.Add(new KeyValuePair<int, string>(155, "PROCESSED"));
            SecondaryData.Add(new KeyValuePair<int, string>(156, "PROCESSING"));
            SecondaryData.Add(new KeyValuePair<int, string>(157, "PROCESSED"));
            SecondaryData.Add(new KeyValuePair<int, string>(158, "PROCESSING"));
            SecondaryData.Add(new KeyValuePair<int, string>(159, "PROCESSED"));
            SecondaryData.Add(new KeyValuePair<int, string>(160, "PROCESSING"));
            SecondaryData.Add(new KeyValuePair<int, string>(161, "PROCESSED"));
            SecondaryData.Add(new KeyValuePair<int, string>(162, "PROCESSING"));
            SecondaryData.Add(new KeyValuePair<int, string>(163, "PROCESSED"));
            SecondaryData.Add(new KeyValuePair<int, string>(164, "PROCESSING"));
            SecondaryData.Add(new KeyValuePair<int, string>(165, "PROCESSED"));
            SecondaryData.Add(new KeyValuePair<int, string>(166, "PROCESSING "));
            SecondaryData.Add(new KeyValuePair<int, string>(167, "PROCESSED"));
            SecondaryData.Add(new KeyValuePair<int, string>(168, "PROCESSING"));
            SecondaryData.Add(new KeyValuePair<int, string>(169, "PROCESSED"));
        }
    }
    /// <summary>
    /// Implements IVerifonePoint by mapping each property onto a key in one key-value store, under
    /// the keys VF_EntryCode, VF_MacLabel, VF_MAC and VF_MacCounter.
    /// </summary>
    internal class VerifonePoint : IVerifonePoint
    {
        /// <summary>
        /// The single backing store for all four properties; set once in a constructor and never
        /// replaced, so the instance's whole persisted state lives here.
        /// </summary>
        private readonly IKeyValueStoreService keyValueStoreService;
        /// <summary>
        /// These four fields only mirror the value most recently read or written through their
        /// property; no getter returns them without first reloading from the store.
        /// </summary>
        private string entryCode;
        private string macLabel;
        private string mac;
        private int macCounter;

        /// <summary>
        /// Derives the store name from a fixed prefix joined to the id with a hyphen, so two
        /// instances built with the same id read and write the same persisted values, while
        /// different ids keep separate values.
        /// </summary>
        public VerifonePoint(string id) : this(new KeyValueStoreService($@"MelveDex.Plugin.Verifone.Point-{id}"))
        {
        }

        /// <summary>
        /// Accepts any store implementation, which lets a caller supply its own; the argument is
        /// stored as given without a null check, so a null store fails only on the first property
        /// access.
        /// </summary>
        public VerifonePoint(IKeyValueStoreService keyValueStoreService)
        {
            this.keyValueStoreService = keyValueStoreService;
        }

        /// <summary>
        /// Read from the store on every get, with an empty string as the default when the key has
        /// never been written.
        /// </summary>
        public string EntryCode
        {
            get
            {
                // Reloading here, instead of returning the field, means a value written through
                // another instance with the same store is visible immediately.
                entryCode = keyValueStoreService.GetString("VF_EntryCode", "");
                return entryCode;
            }
            set
            {
                // The store is written before the field, so if the store call throws, the field
                // keeps its earlier value.
                keyValueStoreService.AddOrUpdateString("VF_EntryCode", value);
                entryCode = value;
            }
        }

        /// <summary>
        /// Same read-through pattern as EntryCode, under its own key and with an empty-string
        /// default.
        /// </summary>
        public string MacLabel
        {
            get
            {
                macLabel = keyValueStoreService.GetString("VF_MacLabel", "");
                return macLabel;
            }
            set
            {
                keyValueStoreService.AddOrUpdateString("VF_MacLabel", value);
                macLabel = value;
            }
        }

        /// <summary>
        /// Holds the HMAC key as Base64 text; CalculateMacOfCounterReturnBase64String decodes
        /// whatever this getter returns at the moment it is called.
        /// </summary>
        public string MAC
        {
            get
            {
                mac = keyValueStoreService.GetString("VF_MAC", "");
                return mac;
            }
            set
            {
                keyValueStoreService.AddOrUpdateString("VF_MAC", value);
                mac = value;
            }
        }

        /// <summary>
        /// Integer counterpart of the string properties; a key that has never been written reads as
        /// 0.
        /// </summary>
        public int MacCounter
        {
            get
            {
                // Because the default is 0, a fresh store makes the first IncrAndReturnCounter
                // call return 1.
                macCounter = keyValueStoreService.GetInt("VF_MacCounter", 0);
                return macCounter;
            }
            set
            {
                keyValueStoreService.AddOrUpdateInt("VF_MacCounter", value);
                macCounter = value;
            }
        }

        /// <summary>
        /// Advances the persisted counter by one and returns the new value; with 41 stored, it
        /// writes 42 and returns 42.
        /// </summary>
        public int IncrAndReturnCounter()
        {
            // The increment operator on a property performs a get, which reads the store, then a
            // set of the value plus one, which writes it back; at int.MaxValue the default
            // unchecked arithmetic wraps the stored value to int.MinValue.
            MacCounter++;
            // Goes through the getter again, so the value returned is whatever the store holds
            // after the write rather than the local result of the increment.
            return MacCounter;
        }

        /// <summary>
        /// Takes the counter as text, so the caller decides its format; the same digits with
        /// different leading zeros or whitespace yield different MACs.
        /// </summary>
        public string CalculateMacOfCounterReturnBase64String(string counter)
        {
            // UTF-8 bytes of the counter text are the message; for "42" that is the two bytes 0x34
            // and 0x32.
            var counterBytes = Encoding.UTF8.GetBytes(counter);
            // The MAC property is read from the store and Base64-decoded to form the key; a stored
            // value that is not valid Base64 makes Convert.FromBase64String throw a
            // FormatException before any hashing, and the using declaration disposes the HMAC
            // object when the method returns.
            using var hmac = new System.Security.Cryptography.HMACSHA256(Convert.FromBase64String(MAC));
            // HMAC-SHA256 always yields 32 bytes, which Base64-encode to a 44-character string
            // ending in one padding character.
            return Convert.ToBase64String(hmac.ComputeHash(counterBytes));
        }
    }
}
