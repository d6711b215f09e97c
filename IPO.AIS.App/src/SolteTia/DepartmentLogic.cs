/*
 * Holds a shared registry of department container view models, keyed by string, and the earliest
 * allowed department year.
 */
using SolteTia.TelleNor;
using System.Collections.Generic;

namespace SolteTia
{
    static class DepartmentLogic
    {
        public static Dictionary<string, DepartmentContainerVM> DepartamentInstances = new Dictionary<string, DepartmentContainerVM>();
        public const int MinDepartmentYear = 2000;
    }
}
