/*
 * Runs OnlineValidator against a local HTTP service started from stubs/ on a free loopback port,
 * and against a port with nothing listening. Each test first rewrites the configuration file next
 * to the program assembly so the OnlineValidatorUrl setting names that port. The file is shared,
 * so every test must write it before calling Validate.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;
using XReViewer;

namespace XReViewer.Tests
{
    /// <summary>
    /// OnlineValidator.Validate against the stand-in service in stubs/, pointed at through the
    /// OnlineValidatorUrl setting.
    /// </summary>
    public class OnlineValidatorTests
    {
        [Fact]
        public void Validate_AgainstTheStandIn_GoodAndBadInvoice()
        {
            int nPort = FreePort();
            // DataFile points into the data folder of the test output; five levels up from there
            // is where stubs/ is expected.
            string cScript = TestSupport.DataFile("../../../../../stubs/validator_service.py");
            using (Process loService = Process.Start(new ProcessStartInfo("python3", "\"" + cScript + "\" " + nPort) { UseShellExecute = false }))
            {
                try
                {
                    // The service needs time to bind its port, so the request is only sent once a
                    // connect succeeds.
                    WaitForPort(nPort);
                    PointSettingAt(nPort);

                    OnlineRunResult loGood = OnlineValidator.Validate(TestSupport.DataFile("cii-invoice.xml"));
                    Assert.True(loGood.Success, loGood.ErrorMessage);
                    Assert.True(loGood.Valid);
                    Assert.True(loGood.Acceptable);
                    Assert.Contains("<table>", loGood.ReportHtml);

                    string cBad = Path.Combine(Path.GetTempPath(), "xreviewer-test-" + Guid.NewGuid().ToString("N") + ".xml");
                    // Removing the invoice number element makes the same invoice invalid, and the
                    // service's explanation then names BT-1.
                    File.WriteAllText(cBad, File.ReadAllText(TestSupport.DataFile("ubl-invoice.xml")).Replace("<cbc:ID>RE-2026-0815</cbc:ID>", ""));
                    OnlineRunResult loBad = OnlineValidator.Validate(cBad);
                    Assert.True(loBad.Success, loBad.ErrorMessage);
                    Assert.False(loBad.Valid);
                    Assert.False(loBad.Acceptable);
                    Assert.Contains("Rechnungsnummer (BT-1)", loBad.ValidityExplanation);
                }
                finally
                {
                    // Kill runs even when an assertion fails, so the service process does not stay
                    // behind holding the port.
                    loService.Kill();
                }
            }
        }

        [Fact]
        public void Validate_WithNoServiceListening_ReportsTheError()
        {
            // A port just freed by FreePort normally has no listener, so the request cannot
            // connect and Validate must report Success false with a message instead of throwing.
            PointSettingAt(FreePort());
            OnlineRunResult loResult = OnlineValidator.Validate(TestSupport.DataFile("ubl-invoice.xml"));
            Assert.False(loResult.Success);
            Assert.False(string.IsNullOrEmpty(loResult.ErrorMessage));
        }

        private static void PointSettingAt(int nPort)
        {
            File.WriteAllText(typeof(OnlineValidator).Assembly.Location + ".config", "<configuration><appSettings><add key=\"OnlineValidatorUrl\" value=\"http://127.0.0.1:"
                + nPort + "/api/validate\" /></appSettings></configuration>");
        }

        private static int FreePort()
        {
            // Port 0 lets the system choose an unused port; the listener is stopped at once so
            // another process can bind it.
            TcpListener loListener = new TcpListener(IPAddress.Loopback, 0);
            loListener.Start();
            int nPort = ((IPEndPoint)loListener.LocalEndpoint).Port;
            loListener.Stop();
            return nPort;
        }

        private static void WaitForPort(int nPort)
        {
            // Tries up to 50 times, 100 ms apart, about five seconds in all, and returns without
            // error if the port never opens.
            for (int i = 0; i < 50; i++)
            {
                try
                {
                    using (TcpClient loClient = new TcpClient("127.0.0.1", nPort)) return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
        }
    }
}
