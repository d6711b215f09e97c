/*
 * Describes an exportable package by its Id, its request package id as text, and a settable
 * package type with its string form.
 */
using SolteTia.WebService.IntegraService;
namespace MELVILIA.AIS.App
{
    public interface IExportablePackage
    {
        int Id { get; }
        string RequestPackageIdStr { get; }
        PackageType PackageType { get; set; }
        string PackageTypeStr { get; set; }
    }
}
