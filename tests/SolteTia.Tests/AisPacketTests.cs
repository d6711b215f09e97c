/*
 * Tests that the AIS request packets from the inherited Create_ builders are stored as XML package
 * bodies and sent through the integrationServiceClient proxy in the shape the program expects.
 * StoredBody runs a request through PackageContentProcessor.FillContentByPackage and parses the
 * UTF-8 bytes it leaves in WEB_PACKAGE_CONTENT.Data. The proxy test runs a one-request
 * HttpListener on a free loopback port. That listener captures the SOAP body the client sends and
 * answers with a fixed reply, so the written request and the read reply are both checked without a
 * real service.
 */
using SolteTia.Database;
using SolteTia.WebService.IntegraService;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xunit;

namespace SolteTia.Tests
{
    // Tabs 050/060: the request packets the program builds for the AIS and stores as package bodies
    public class AisPacketTests : AisSenderBaseCreator
    {
        /// <summary>
        /// FillContentByPackage takes the content by ref and may replace the instance, so Data is
        /// read only after the call. Parse throws if the stored bytes are not well-formed XML,
        /// which fails the test.
        /// </summary>
        private static XElement StoredBody(abstractPackageRequest request)
        {
            var content = new WEB_PACKAGE_CONTENT();
            PackageContentProcessor.FillContentByPackage(ref content, request);
            return XDocument.Parse(Encoding.UTF8.GetString(content.Data)).Root;
        }

        [Fact]
        public void RegistrationRequest_CarriesTheOrganisationAndTheSenderSystem_AndIsStoredAsXml()
        {
            var request = Create_packageRegSystemRequest("SYS-1", "ООО Архив", "190000001", "190000002");
            var xml = StoredBody(request);

            Assert.Equal(PackageType.ПакетРегистрации, request.type);
            // idpackage must be an upper-case GUID: the ToUpper comparison fails on lower-case
            // hex, and Guid.Parse throws on any text that is not a GUID.
            Assert.Equal(request.idpackage.ToUpper(), request.idpackage);
            Guid.Parse(request.idpackage);
            // ParseExact throws unless the timestamp has exactly the "yyyy-MM-dd HH:mm:ss" form,
            // for example "2024-01-02 03:04:05".
            DateTime.ParseExact(request.dateoftransmission, "yyyy-MM-dd HH:mm:ss", null);
            Assert.Equal("packageRegSystemRequest", xml.Name.LocalName);
            Assert.Equal("ПакетРегистрации", xml.Attribute("type").Value);
            // First throws if no element named OrgInfo exists, so a missing element fails the test
            // just as a wrong value does. Matching on LocalName ignores the namespace.
            Assert.Equal("ООО Архив", xml.Descendants().First(x => x.Name.LocalName == "OrgInfo").Attribute("nameOrg").Value);
            Assert.Equal("SYS-1", xml.Descendants().First(x => x.Name.LocalName == "System").Attribute("sysid").Value);

            // The status query (same builder path) asks for the inventory by its AIS id
            var status = StoredBody(Create_getInventoryStatusRequest("SYS-1", 4711));
            // The numeric id 4711 is expected as the text of the Id element, so it is compared as
            // a string.
            Assert.Equal("4711", status.Descendants().First(x => x.Name.LocalName == "Id").Value);
        }

        // The proxy writes its package as the program hand-builds SavePackageEO (part Package, lower-case names as attributes)
        // and reads a reply in the program's shape (Information items with attributes, as ResponseProcessor reads them)
        [Fact]
        public async Task Proxy_WritesThePackageAsTheProgramDoes_AndReadsTheProgramsReply()
        {
            // The same namespace is put on the reply and used to find Package in the captured
            // request; both sides must agree on it.
            const string ns = "http://norvoro.net/projets/archive";
            var request = Create_packageRegSystemRequest("SYS-1", "ООО Архив", "190000001", "190000002");
            string reply = "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body>" +
                $"<RegistrationOrganizationResponse xmlns=\"{ns}\"><Package dateoftransmission=\"2024-01-02 03:04:05\" entry=\"Ответ\" " +
                $"idpackage=\"{request.idpackage}\" type=\"ПакетРегистрации\"><ListInformation>" +
                "<Information errorcode=\"000\" extIndex=\"SYS-1\" fundNumber=\"12\" idSystem=\"77\"/></ListInformation></Package>" +
                "</RegistrationOrganizationResponse></s:Body></s:Envelope>";

            // Binding to port 0 lets the OS choose a free port. The probe is stopped at once so
            // that HttpListener can take that port for the url.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            string sent = null;
            // One request is served on a pool thread, and GetContext blocks until the client
            // calls. The test reads sent only after awaiting serve, so the read comes after the
            // write.
            var serve = Task.Run(() =>
            {
                var context = listener.GetContext();
                sent = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                byte[] answer = Encoding.UTF8.GetBytes(reply);
                context.Response.ContentType = "text/xml; charset=utf-8";
                context.Response.OutputStream.Write(answer, 0, answer.Length);
                context.Response.Close();
            });
            packageRegSystemResponse response;
            // The finally block closes the listener even if the call or the serving task throws.
            try
            {
                var client = new integrationServiceClient(new BasicHttpBinding(), new EndpointAddress(url));
                response = client.RegistrationOrganization(request);
                // Awaiting serve rethrows any exception raised on the server side.
                await serve;
            }
            finally { listener.Close(); }

            // Single throws unless the request holds exactly one Package element in the namespace.
            var package = XDocument.Parse(sent).Descendants(XName.Get("Package", ns)).Single();
            // The parent of Package must be the operation wrapper RegistrationOrganization inside
            // the SOAP body.
            Assert.Equal("RegistrationOrganization", package.Parent.Name.LocalName);
            Assert.Equal(request.idpackage, package.Attribute("idpackage").Value);
            Assert.Equal("ПакетРегистрации", package.Attribute("type").Value);
            Assert.Equal("SYS-1", package.Element(XName.Get("PackageBody", ns)).Element(XName.Get("System", ns)).Attribute("sysid").Value);

            // The response values come from the reply's attributes. idpackage echoes the request,
            // the fundNumber text "12" becomes the int 12, and idSystem stays the string "77".
            Assert.Equal(request.idpackage, response.idpackage);
            Assert.Equal(PackageType.ПакетРегистрации, response.type);
            // ListInformation must hold exactly one item; Single throws on zero items or on more
            // than one.
            var information = response.ListInformation.Single();
            Assert.Equal("000", information.errorcode);
            Assert.Equal(12, information.fundNumber);
            Assert.Equal("77", information.idSystem);
        }
    }
}
