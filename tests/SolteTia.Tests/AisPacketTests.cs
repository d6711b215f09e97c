using SolteTia.Database;
using SolteTia.WebService;
using SolteTia.WebService.IntegraService;
using System;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Xunit;

namespace SolteTia.Tests
{
    // Tabs 050/060: the request packets the program builds for the AIS and stores as package bodies
    public class AisPacketTests : AisSenderBaseCreator
    {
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
            Assert.Equal(request.idpackage.ToUpper(), request.idpackage);
            Guid.Parse(request.idpackage);
            DateTime.ParseExact(request.dateoftransmission, "yyyy-MM-dd HH:mm:ss", null);
            Assert.Equal("packageRegSystemRequest", xml.Name.LocalName);
            Assert.Equal("ПакетРегистрации", xml.Descendants().First(x => x.Name.LocalName == "type").Value);
            Assert.Equal("ООО Архив", xml.Descendants().First(x => x.Name.LocalName == "nameOrg").Value);
            Assert.Equal("190000002", xml.Descendants().First(x => x.Name.LocalName == "unpf").Value);
            Assert.Equal("SYS-1", xml.Descendants().First(x => x.Name.LocalName == "sysid").Value);
        }

        [Fact]
        public void StatusRequest_AsksForTheInventoryById()
        {
            var request = Create_getInventoryStatusRequest("SYS-1", 4711);
            var xml = StoredBody(request);

            Assert.Equal(PackageType.КодСоответствиеПФ, request.type);
            Assert.Equal("4711", xml.Descendants().First(x => x.Name.LocalName == "Id").Value);
        }

        [Fact]
        public void PackageTypes_AreShownByTheirDescriptions()
        {
            Assert.Equal(Enum.GetValues(typeof(PackageType)).Length, PackageTypeHelper.Descriptions.Count);
            Assert.Equal("Электронный объект", PackageTypeHelper.GetPackageDescription(PackageType.eo));
            Assert.Equal("Регистрация", PackageTypeHelper.Descriptions[0]);
        }
    }
}
