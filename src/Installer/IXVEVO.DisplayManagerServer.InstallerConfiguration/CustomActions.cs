using System;
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography.X509Certificates;

namespace IXVEVO.Hinch.Server.InstallerConfiguration
{
    public class CustomActions
    {
        public const string PortBindCommandPart1 = "http add sslcert ipport=0.0.0.0:";
        public const string PortBindCommandPart2 = " certhash=";
        public const string PortBindCommandPart3 = " appid={00000000-0000-0000-0000-000000000000}";
        public const string NetshExeName = "netsh.exe";
        public const string ShowSslBindCommand = "http show sslcert ipport=0.0.0.0:";

        public const char LF = '\n';
        public const char CR = '\r';
        public const char Colon = ':';
        public const string PortBindRemoveCommand = "http delete sslcert ipport=0.0.0.0:";
        public const string CertificateHashKey = "Certificate Hash";

        public const string RegistryPath = @"SOFTWARE\IXVEVO\HinchInstaller";
        public const string RegistryKeyValue = "SSLCertificate";

        private static bool IsValidPortNumber(string portNumber)
        {
            ushort port;
            // NumberStyles.None accepts only digits, with no sign or surrounding whitespace, and
            // ushort limits the value to 0–65535. So "443" passes, while " 443", "-1", "70000",
            // empty and null input fail.
            return ushort.TryParse(portNumber, NumberStyles.None, CultureInfo.InvariantCulture, out port);
        }

        public static void BindCertificate(string portNumber, string certificateFilePath, string password)
        {
            // MachineKeySet with PersistKeySet keeps the private key in the machine key store
            // beyond the lifetime of this object.
            X509Certificate2 cer = new X509Certificate2(certificateFilePath, password, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet);
            X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            store.Add(cer);
            store.Close();

            // The certificate is already in the store at this point, so an invalid port skips only
            // the binding and leaves the certificate installed.
            if (!IsValidPortNumber(portNumber))
            {
                return;
            }

            Process process = new Process();
            string arguments = PortBindCommandPart1 + portNumber + PortBindCommandPart2 + cer.Thumbprint + PortBindCommandPart3;

            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            process.StartInfo.FileName = NetshExeName;
            process.StartInfo.Arguments = arguments;

            process.Start();
            // Standard output is read to the end before WaitForExit, so a full output pipe cannot
            // stall netsh while this call waits.
            string result = process.StandardOutput.ReadToEnd();
            process.WaitForExit();

            if (process.ExitCode != 0)
            {
                // A nonzero exit code throws, with the trimmed captured output as the message.
                throw new InvalidOperationException(result.Trim());
            }
        }

        /// <summary>
        /// Returns the lowercase certificate hash bound to the port, or "0" when the port is
        /// invalid or no hash is found in the output.
        /// </summary>
        public string GetBindedCertificate(string portNumber)
        {
            string certificateHash = string.Empty;

            if (!IsValidPortNumber(portNumber))
            {
                return "0";
            }

            Process process = new Process();

            string arguments = ShowSslBindCommand + portNumber;

            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            process.StartInfo.FileName = NetshExeName;
            process.StartInfo.Arguments = arguments;
            process.StartInfo.CreateNoWindow = true;

            process.Start();
            string result = process.StandardOutput.ReadToEnd();
            process.WaitForExit();

            if (!string.IsNullOrEmpty(result))
            {
                string[] lines = null;
                // When LF is present, each CR becomes a space so CRLF output splits cleanly on LF.
                // CR-only output splits on CR, and output with neither break leaves lines null and
                // is never searched.
                if (result.Contains(Convert.ToString(LF)))
                {
                    result = result.Replace(CR, ' ');
                    lines = result.Split(LF);
                }
                else if (result.Contains(Convert.ToString(CR)))
                {
                    lines = result.Split(CR);
                }

                if (lines != null)
                {
                    foreach (var line in lines)
                    {
                        if (line.ToLower().Contains(CertificateHashKey.ToLower()))
                        {
                            // Only the text between the first and second colon is kept. For
                            // example, "  Certificate Hash : AB12" gives "ab12".
                            string[] certificateHashArray = line.Split(Colon);
                            if (certificateHashArray.Length > 1)
                            {
                                certificateHash = certificateHashArray[1].Trim().ToLower();
                                break;
                            }
                        }
                    }
                }
            }
            // A matching line with an empty value also ends here as "", because the loop stops at
            // the first matching line.
            if (certificateHash == "")
            {
                certificateHash = "0";
            }
            return certificateHash;
        }

        /// <summary>
        /// Deletes the binding for the port. The exit code is never checked, so a missing binding
        /// or a failed delete goes unreported.
        /// </summary>
        public void RemoveCommandExecute(string portNumber)
        {
            if (!IsValidPortNumber(portNumber))
            {
                return;
            }

            Process process = new Process();
            string arguments = PortBindRemoveCommand + portNumber;

            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            process.StartInfo.FileName = NetshExeName;
            process.StartInfo.Arguments = arguments;

            process.Start();
            // The output is drained only so netsh cannot block on a full pipe before it exits.
            process.StandardOutput.ReadToEnd();
            process.WaitForExit();
        }
    }
}
