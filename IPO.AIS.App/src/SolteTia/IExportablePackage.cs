/*
 * Members needed to export a package: an id, a request id string, and a type with its string form.
 */
using SolteTia.WebService.IntegraService;

namespace SolteTia
{
    public interface IExportablePackage
    {
        int Id { get; }
        string RequestPackageIdStr { get; }
        PackageType PackageType { get; set; }
        string PackageTypeStr { get; set; }
    }
}
