/*
 * Create receives a department, creation parameters and delos, and returns true.
 */
namespace MELVILIA.AIS.App;
using MELVILIA.AIS.App.ViewModels;
using SolteTia.TelleNor;

public static class InnInvXmlController
{
    public static bool Create(
        DepartmentModel depModel,
        InnInvCreationParamsVM iiCreateParams,
        NomenclDeloModel[] delos
        )
    {
        return true;
    }
}
