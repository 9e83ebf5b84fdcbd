// Example: puts a local file on a SharePoint site through SharepointAPI, as a COM caller does.
using System;
using System.IO;
using Pelteno.Interop;
using Pelteno.SharepointInterop;

namespace PeltenoExample
{
    public static class Program
    {
        /// <summary>
        /// Usage: Example.exe site-url user password Default|Forms|Anonymous|ClaimsBased local-file server-relative-url
        /// </summary>
        public static int Main(string[] args)
        {
            // Exactly six arguments are required. The exit code is 2 for a usage error, 1 for any
            // failure after that, and 0 when every step succeeds.
            if (args.Length != 6)
            {
                Console.WriteLine("usage: Example.exe <site url> <user> <password> <Default|Forms|Anonymous|ClaimsBased> <local file> <server-relative url>");
                return 2;
            }
            string strUrl = args[5];
            SharepointAPI api = new SharepointAPI();
            try
            {
                // Enum.Parse matches the name case-sensitively. A name outside
                // SPAuthenticationType throws ArgumentException, which lands in the catch below
                // like any api failure.
                api.Initialize(args[0], args[1], args[2], (SPAuthenticationType)Enum.Parse(typeof(SPAuthenticationType), args[3]));
                Console.WriteLine("Initialized {0} as {1} ({2})", args[0], args[1], args[3]);

                // Disposing the NativeStream closes the FileStream it wraps, so the local file is
                // released at the end of this block, before the metadata and checkout steps.
                using (NativeStream stream = new NativeStream(System.IO.File.OpenRead(args[4])))
                {
                    api.PutDocument(stream, strUrl, true);
                }
                Console.WriteLine("Put {0} at {1}", args[4], strUrl);

                ColumnInfo title = new ColumnInfo();
                title.m_ColumnName = "Title";
                title.m_ColumnValue = Path.GetFileNameWithoutExtension(args[4]);
                api.SetMetaDataOnFile(strUrl, new[] { title });
                Console.WriteLine("Set Title to {0}", title.m_ColumnValue);

                // A failure at any step jumps to the catch and skips every step after it.
                api.CheckOutFile(strUrl);
                Console.WriteLine("Checked out {0}", strUrl);

                SPCheckoutStatus state;
                string strUser;
                api.GetSourceControlState(strUrl, out state, out strUser);
                Console.WriteLine("State: {0}, checked out by {1}", state, strUser);

                api.CheckInFile(strUrl, "Checked in by the example", SPCheckinType.SPMajorCheckin);
                Console.WriteLine("Checked in {0} as a major version", strUrl);
                return 0;
            }
            catch (Exception)
            {
                // The caught exception itself is not printed. The message shown is only what
                // GetErrorString reports.
                string strError;
                api.GetErrorString(out strError);
                Console.WriteLine("Failed: {0}", strError);
                return 1;
            }
            finally
            {
                // Close runs after success and after failure, but not for a usage error, which
                // returns before the api object exists.
                api.Close();
            }
        }
    }
}
