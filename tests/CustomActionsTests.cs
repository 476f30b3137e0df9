/*
 * Integration tests for CustomActions that bind a certificate file to a port, read the bound
 * thumbprint back and unbind it. xUnit builds a fresh instance for each test, so each test loads
 * the certificate anew. Dispose then unbinds the port and removes the certificate from the
 * LocalMachine personal store. An unbound port is expected to report "0".
 */
using System;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace IXVEVO.Hinch.Server.InstallerConfiguration.Tests
{
    // Runs with stubs/ first on PATH, so that netsh.exe is the stand-in.
    public class CustomActionsTests : IDisposable
    {
        private const string Port = "8443";
        private const string CertificateFilePath = "test.pfx";
        private const string Password = "test";

        /// <summary>
        /// Loaded from the same file and password the tests bind, so its thumbprint is what both
        /// the binding and the store should hold.
        /// </summary>
        private readonly X509Certificate2 certificate = new X509Certificate2(CertificateFilePath, Password);
        private readonly CustomActions customActions = new CustomActions();

        public void Dispose()
        {
            customActions.RemoveCommandExecute(Port);
            X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            store.Remove(certificate);
            store.Close();
        }

        [Fact]
        public void BindCertificate_BindsThumbprintToPortAndAddsItToPersonalStore()
        {
            CustomActions.BindCertificate(Port, CertificateFilePath, Password);

            // The bound thumbprint is expected in lower case, so the certificate's thumbprint is
            // lowered before comparing.
            Assert.Equal(certificate.Thumbprint.ToLower(), customActions.GetBindedCertificate(Port));
            X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);
            Assert.Single(store.Certificates.Find(X509FindType.FindByThumbprint, certificate.Thumbprint, false));
            store.Close();
        }

        [Fact]
        public void BindCertificate_PortAlreadyBound_Throws()
        {
            CustomActions.BindCertificate(Port, CertificateFilePath, Password);

            // A second bind on the same port must throw rather than overwrite the first binding.
            Assert.Throws<InvalidOperationException>(() => CustomActions.BindCertificate(Port, CertificateFilePath, Password));
        }

        [Fact]
        public void RemoveCommandExecute_UnbindsPort()
        {
            CustomActions.BindCertificate(Port, CertificateFilePath, Password);

            customActions.RemoveCommandExecute(Port);

            Assert.Equal("0", customActions.GetBindedCertificate(Port));
        }

        [Fact]
        public void GetBindedCertificate_UnboundPort_ReturnsZero()
        {
            Assert.Equal("0", customActions.GetBindedCertificate(Port));
        }

        [Theory]
        [InlineData("abc")]
        [InlineData("65536")]
        [InlineData("")]
        public void InvalidPort_RunsNoNetshAndShowsZero(string port)
        {
            string path = Environment.GetEnvironmentVariable("PATH");
            // With PATH empty, netsh cannot be found, so these calls finishing without error shows
            // that invalid ports are turned away before any process starts. The value 65536 is one
            // past the highest port.
            Environment.SetEnvironmentVariable("PATH", string.Empty);
            try
            {
                CustomActions.BindCertificate(port, CertificateFilePath, Password);
                Assert.Equal("0", customActions.GetBindedCertificate(port));
                customActions.RemoveCommandExecute(port);
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }
    }
}
