namespace MELVILIA.AIS.App;
using System.Collections.Generic;
using ViewModels;

public static class DepartmentLogic
{
    /// <summary>
    /// Минимальный год для которого существует подразделение
    /// </summary>
    public const int MinDepartmentYear = 2000;

    /// <summary>
    /// Shared mutable cache keyed by string, not thread-safe.
    /// </summary>
    public static Dictionary<string, DepartmentContainerVM> DepartamentInstances = new();
}
