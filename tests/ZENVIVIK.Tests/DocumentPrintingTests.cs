/*
 * Tests SRSDocumentPrinting.ProcessReport from request file to returned text. Each test writes a
 * request that names the service address and one Invoice document. It then either starts a local
 * REST server and checks that its answer comes back unchanged, or points at a port with no
 * listener and checks the error XML path that the method returns instead.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using ReportingServiceStandIn;
using Xunit;

namespace ZENVIVIK.Tests
{
    public class DocumentPrintingTests
    {
        private static string WriteRequest(string address, string document = "100231")
        {
            // Every test writes to this same temp file name, overwriting the previous request.
            string path = Path.Combine(Path.GetTempPath(), "SRS_DocumentPrint_Request.xml");
            File.WriteAllText(path, "<DocumentPrint><SRSServiceAddress>" + address + "</SRSServiceAddress>"
                + "<Document Type='Invoice'>" + document + "</Document></DocumentPrint>");
            return path;
        }

        [Fact]
        public void ProcessReportReturnsTheServiceAnswer()
        {
            using (RestServer server = new RestServer(0))
            using (SRSDocumentPrinting printing = new SRSDocumentPrinting())
            {
                server.Start();
                string answer = printing.ProcessReport("PrintDocument", WriteRequest(server.BaseAddress));

                // The answer echoes the function, the request's root element and the documents
                // with their count.
                Assert.Equal("<DocumentPrintResult><Function>PrintDocument</Function><RequestRoot>DocumentPrint</RequestRoot>"
                    + "<Documents Count=\"1\"><Document Type=\"Invoice\">100231</Document></Documents></DocumentPrintResult>", answer);
            }
        }

        [Fact]
        public void ProcessReportSendsAndReturnsReservedCharactersIntact()
        {
            using (RestServer server = new RestServer(0))
            using (SRSDocumentPrinting printing = new SRSDocumentPrinting())
            {
                server.Start();
                // An entity and the # and + characters must survive the round trip.
                string answer = printing.ProcessReport("PrintDocument", WriteRequest(server.BaseAddress, "Smith &amp; Sons #100231+2"));

                Assert.Contains("<Document Type=\"Invoice\">Smith &amp; Sons #100231+2</Document>", answer);
            }
        }

        [Fact]
        public void ProcessReportWritesTheErrorFileWhenTheServiceIsNotThere()
        {
            // A listener on port 0 gets a free port from the system; once it is stopped nothing
            // listens there, so the connection fails.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int closedPort = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            using (SRSDocumentPrinting printing = new SRSDocumentPrinting())
            {
                string result = printing.ProcessReport("PrintDocument", WriteRequest("http://127.0.0.1:" + closedPort + "/"));

                Assert.Equal(Path.GetTempPath() + "SRS_Document_Print_Exception.xml", result);
                Assert.Equal("<DocumentPrint><ERROR>Failed to connect to BELMEVEL Reporting Service</ERROR></DocumentPrint>", File.ReadAllText(result));
                // A request file that does not exist yields an empty string, not an error file.
                Assert.Equal("", printing.ProcessReport("PrintDocument", Path.Combine(Path.GetTempPath(), "no_such_request.xml")));
            }
        }
    }
}
