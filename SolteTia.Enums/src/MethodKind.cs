/*
 * Names service methods and their responses with explicit values. Each request has an even value
 * and its response the next odd one, e.g. SavePackageEO is 10 and SavePackageEOResponse is 11.
 */
using System;

namespace SolteTia.Enums
{
    public enum MethodKind
    {
        GetInventoryStatus=0,
        GetInventoryStatusResponse=1,
        InvTransferCompleted=2,
        InvTransferCompletedResponse=3,
        RegistrationOrganization=4,
        RegistrationOrganizationResponse=5,
        SaveAcceptanceInventory=6,
        SaveAcceptanceInventoryResponse=7,
        SaveInnerInventory=8,
        SaveInnerInventoryResponse=9,
        SavePackageEO=10,
        SavePackageEOResponse=11,
        [Obsolete("Пока не используется, возможно опечатка в документе описания формата.")]
        GetStatusAcceptanceInventoryResponse=12
    }
}
