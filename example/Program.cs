/*
 * Command-line driver for the COM signing classes. The first argument picks sign, signjs, verify,
 * display or error, and the rest are a file path, identifiers and numeric flags. Each path is read
 * as XML text before the call. The sign, verify and error branches end in a shared tail that
 * prints the result code with its text and exits with that code. The signjs, display and usage
 * branches return early with their own exit codes.
 */
using System;
using System.IO;
using Customs.BravaRia.COM;

namespace Customs.BravaRia.Example
{
    /// <summary>
    /// Does what a COM client does: creates SignedXml or SignedXmlJS and calls them. The result code
    /// and its text go to standard error, the signed XML to standard output.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            var signedXml = new SignedXml();
            // With no arguments the command is empty, so it matches no branch and the usage text
            // is printed.
            string command = args.Length > 0 ? args[0] : "";
            int code;
            string xml = null;

            // Each branch also checks the exact argument count. For example, "sign a.xml K1
            // goods,other 1" has five arguments, and its third argument splits into the two ids
            // "goods" and "other".
            if (command == "sign" && args.Length == 5)
                code = signedXml.SignXml(File.ReadAllText(args[1]), args[2], args[3].Split(','), uint.Parse(args[4]), out xml);
            else if (command == "signjs" && args.Length == 5)
            {
                // SignedXmlJS returns the XML or null instead of a code, so success is judged by
                // null and the exit code is 0 or 1.
                var signedXmlJS = new SignedXmlJS();
                xml = signedXmlJS.SignXml(File.ReadAllText(args[1]), args[2], args[3], uint.Parse(args[4]));
                Console.Error.WriteLine(signedXmlJS.GetLastErrorInfo());
                if (xml != null) Console.WriteLine(xml);
                return xml != null ? 0 : 1;
            }
            else if (command == "verify" && args.Length == 4)
                code = signedXml.VerifyXml(File.ReadAllText(args[1]), args[2], uint.Parse(args[3]));
            else if (command == "display" && args.Length == 3)
            {
                signedXml.DisplayXml(File.ReadAllText(args[1]), args[2], IntPtr.Zero);
                return 0;
            }
            else if (command == "error" && args.Length == 2)
                code = int.Parse(args[1]);
            else
            {
                Console.Error.WriteLine("usage: sign <xml> <keyId or \"\"> <id[,id]> <flags> | signjs <xml> <keyId> <id> <flags>");
                Console.Error.WriteLine("       verify <xml> <signatureId> <flags> | display <xml> <signatureId> | error <code>");
                return 2;
            }

            // Only the sign branch can set xml, so verify and error print just the code line.
            Console.Error.WriteLine("{0}: {1}", code, signedXml.GetErrorInfo(code));
            if (xml != null) Console.WriteLine(xml);
            return code;
        }
    }
}
