// Stands in for the Verifone Point payment terminal: a plain server on 127.0.0.1 that pairs, checks
// each request's MAC label, counter and MAC, keeps sessions and answers with fixed results.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace StandInTerminal
{
    public class Terminal
    {
        class Pairing
        {
            public byte[] Key;
            public int Counter;
            public bool Encrypted;
        }

        readonly Dictionary<string, Pairing> pairings = new Dictionary<string, Pairing>();
        readonly HashSet<TcpClient> sessions = new HashSet<TcpClient>();
        readonly TcpListener main;
        readonly TcpListener secondary;
        int lastCtroutd = 1000;

        public Terminal(int mainPort, int secondaryPort)
        {
            main = new TcpListener(IPAddress.Loopback, mainPort);
            secondary = new TcpListener(IPAddress.Loopback, secondaryPort);
        }

        public int MainPort => ((IPEndPoint)main.LocalEndpoint).Port;

        public int SecondaryPort => ((IPEndPoint)secondary.LocalEndpoint).Port;

        public static void Main(string[] args)
        {
            var terminal = new Terminal(args.Length > 0 ? int.Parse(args[0]) : 5015, args.Length > 1 ? int.Parse(args[1]) : 5016);
            terminal.Start();
            Console.WriteLine($"Stand-in terminal listening on 127.0.0.1, main port {terminal.MainPort}, secondary port {terminal.SecondaryPort}");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            main.Start();
            secondary.Start();
            _ = AcceptAsync(main);
            _ = AcceptAsync(secondary);
        }

        async Task AcceptAsync(TcpListener listener)
        {
            while (true)
            {
                _ = ServeAsync(await listener.AcceptTcpClientAsync());
            }
        }

        async Task ServeAsync(TcpClient client)
        {
            using (client)
            {
                try
                {
                    NetworkStream stream = client.GetStream();
                    string request;
                    while ((request = await ReadAsync(stream)) != null)
                    {
                        Console.WriteLine($"Request:  {request}");
                        string response;
                        lock (pairings)
                        {
                            response = Answer(XElement.Parse(request), client).ToString(SaveOptions.DisableFormatting);
                        }
                        Console.WriteLine($"Response: {response}");
                        byte[] bytes = Encoding.UTF8.GetBytes(response);
                        await stream.WriteAsync(bytes, 0, bytes.Length);
                    }
                }
                catch (IOException)
                {
                    // The host closed the connection.
                }
                lock (pairings)
                {
                    sessions.Remove(client);
                }
            }
        }

        static async Task<string> ReadAsync(NetworkStream stream)
        {
            const string end = "</TRANSACTION>";
            var received = new MemoryStream();
            byte[] buffer = new byte[4096];
            while (true)
            {
                int read = await stream.ReadAsync(buffer, 0, buffer.Length);
                if (read == 0)
                {
                    return null;
                }
                received.Write(buffer, 0, read);
                string text = Encoding.UTF8.GetString(received.ToArray());
                if (text.Contains(end))
                {
                    return text;
                }
            }
        }

        XElement Answer(XElement transaction, TcpClient client)
        {
            string encryptedData = (string)transaction.Element("ENCRYPTED_DATA");
            if (encryptedData == null)
            {
                return Process(transaction, client, false);
            }
            if (!pairings.TryGetValue((string)transaction.Element("MAC_LABEL") ?? "", out Pairing pairing) || !pairing.Encrypted)
            {
                return Response("Invalid MAC label", "FAILED", "40007", "FAILURE");
            }
            XElement answer = Process(XElement.Parse(Decrypt(pairing.Key, encryptedData)), client, true);
            return new XElement("RESPONSE", new XElement("ENCRYPTED_DATA", Encrypt(pairing.Key, answer.ToString(SaveOptions.DisableFormatting))));
        }

        XElement Process(XElement transaction, TcpClient client, bool encrypted)
        {
            string function = (string)transaction.Element("FUNCTION_TYPE");
            string command = (string)transaction.Element("COMMAND");
            if (function == "SECURITY" && (command == "REGISTER" || command == "REGISTER_ENCRYPTION"))
            {
                return Register(transaction, command == "REGISTER_ENCRYPTION");
            }
            if (!Verified(transaction, encrypted))
            {
                return Response("Invalid MAC", "FAILED", "40007", "FAILURE");
            }
            switch (function + " " + command)
            {
                case "SESSION START":
                    sessions.Add(client);
                    return Response("Session started", "OK", "-1", "SUCCESS");
                case "SESSION FINISH":
                    sessions.Remove(client);
                    return Response("Session finished", "OK", "-1", "SUCCESS");
                case "SECONDARYPORT STATUS":
                    XElement status = Response("OK", "OK", "-1", "SUCCESS");
                    status.Add(new XElement("SECONDARY_DATA", sessions.Count > 0 ? 1 : 0));
                    return status;
                // Cancel always succeeds and stops nothing here, since nothing is ever in
                // progress. A real terminal cancels the transaction running on the main port.
                case "SECONDARYPORT CANCEL":
                    return Response("SUCCESS", "OK", "-1", "SUCCESS");
            }
            // Other commands, such as signature, card data or reports, get a plain OK with nothing
            // shown or captured. A real terminal prompts the customer and returns what was
            // entered.
            if (function != "PAYMENT")
            {
                return Response("OK", "OK", "-1", "SUCCESS");
            }
            if (!sessions.Contains(client))
            {
                return Response("No session", "FAILED", "-1", "FAILURE");
            }
            // Every payment inside a session is approved at once, with no card and no processor,
            // unlike a real terminal. CTROUTD counts up from 1001 for each instance, and capture
            // or void never checks the id they are given.
            XElement approved = Response("APPROVED", "APPROVED", "5", "SUCCESS");
            approved.Add(new XElement("CTROUTD", ++lastCtroutd),
                transaction.Element("COMMAND"), transaction.Element("TRANS_AMOUNT"), transaction.Element("PAYMENT_TYPE"));
            return approved;
        }

        XElement Register(XElement transaction, bool encryption)
        {
            byte[] key = RandomNumberGenerator.GetBytes(16);
            string label = "P_" + RandomNumberGenerator.GetString("ABCDEFGHIJKLMNOPQRSTUVWXYZ", 8);
            pairings[label] = new Pairing { Key = key, Counter = 0, Encrypted = encryption };
            using (RSA rsa = RSA.Create())
            {
                rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String((string)transaction.Element("KEY")), out _);
                XElement registered = Response("Registered", "OK", "-1", "SUCCESS");
                registered.Add(new XElement("MAC_LABEL", label),
                    new XElement(encryption ? "TERMINAL_KEY" : "MAC_KEY", Convert.ToBase64String(rsa.Encrypt(key, RSAEncryptionPadding.Pkcs1))));
                return registered;
            }
        }

        bool Verified(XElement transaction, bool encrypted)
        {
            if (!pairings.TryGetValue((string)transaction.Element("MAC_LABEL") ?? "", out Pairing pairing) || pairing.Encrypted != encrypted
                || !int.TryParse((string)transaction.Element("COUNTER"), out int counter) || counter <= pairing.Counter)
            {
                return false;
            }
            string mac = Convert.ToBase64String(HMACSHA256.HashData(pairing.Key, Encoding.UTF8.GetBytes((string)transaction.Element("COUNTER"))));
            if (mac != (string)transaction.Element("MAC"))
            {
                return false;
            }
            pairing.Counter = counter;
            return true;
        }

        static XElement Response(string text, string result, string resultCode, string terminationStatus)
        {
            return new XElement("RESPONSE",
                new XElement("RESPONSE_TEXT", text),
                new XElement("RESULT", result),
                new XElement("RESULT_CODE", resultCode),
                new XElement("TERMINATION_STATUS", terminationStatus));
        }

        static string Encrypt(byte[] key, string plainText)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = key;
                byte[] iv = RandomNumberGenerator.GetBytes(16);
                return Convert.ToBase64String([.. iv, .. aes.EncryptCbc(Encoding.UTF8.GetBytes(plainText), iv, PaddingMode.PKCS7)]);
            }
        }

        static string Decrypt(byte[] key, string cipherTextBase64)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = key;
                byte[] ivAndCipherText = Convert.FromBase64String(cipherTextBase64);
                return Encoding.UTF8.GetString(aes.DecryptCbc(ivAndCipherText.AsSpan(16), ivAndCipherText.AsSpan(0, 16), PaddingMode.PKCS7));
            }
        }
    }
}
