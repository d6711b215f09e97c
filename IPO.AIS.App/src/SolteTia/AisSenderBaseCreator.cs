/*
 * Creates the shared parts of outgoing packages. CreateBaseRequest gives every package a new
 * upper-case GUID id, a local timestamp in packet format, a package type and an entry text.
 * GetSenderSystemBlock adds the sender block, in which only the system id varies. The registration
 * and status builders combine these two helpers with their own bodies, and AisSender reuses the
 * same helpers for its other packages.
 */
namespace SolteTia
{
    using System;
    using EdExtensions;
    using DB = Database;
    using WebService.IntegraService;
    using Extensions;
    public abstract class AisSenderBaseCreator
    {
        /// <summary>
        /// 24-hour local time with no offset, so an evening time of 21:30:00 appears as "21:30:00",
        /// not as "09:30:00 PM".
        /// </summary>
        private const string TsFormat = "yyyy-MM-dd HH:mm:ss";

        internal static string ToPacketTs(DateTime value) 
            => value.ToString(TsFormat);
        protected static packageRegSystemRequest Create_packageRegSystemRequest(string sysId, string orgName, string unp, string unpf)
        {
            var result = CreateBaseRequest<packageRegSystemRequest>(PackageType.ПакетРегистрации, "Пакет регистрации");
            result.PackageBody = new registrationOrganizationRequestBody();
            result.PackageBody.OrgInfo = new orgInfo { nameOrg = orgName, unp = unp, unpf = unpf };
            result.PackageBody.System = GetSenderSystemBlock(sysId);
            return result;
        }

        /// <summary>
        /// The new() constraint lets any package type be instantiated generically. idpackage is the
        /// 36-character hyphenated GUID in upper case, which Guid.Parse accepts back when a caller
        /// needs the id as a Guid.
        /// </summary>
        protected static T CreateBaseRequest<T>(PackageType pType, string pEntry)
            where T : abstractPackageRequest, new()
        {
            var result = new T();
            result.idpackage = Guid.NewGuid().ToString().ToUpper();
            result.dateoftransmission = ToPacketTs(DateTime.Now);
            result.type = pType;
            result.entry = pEntry;
            return result;
        }

        /// <summary>
        /// Only sysid comes from the caller. The name, version and url are fixed values, so every
        /// package carries the same sender description.
        /// </summary>
        protected static wsSystem GetSenderSystemBlock(string systemId)
        {
            var result = new wsSystem();
            result.sysid = systemId;
            result.sysname = "Интеграционное ПО \"Электронное ДЕЛО – АИС Ведомственный архив\"";
            result.sysversion = "1.0";
            result.url = "url";
            return result;
        }

        protected static getInventoryStatusRequest Create_getInventoryStatusRequest(string externalSysId, long inventoryId)
        {
            // The package type is used here as it stands. The body identifies the single inventory
            // whose status is requested.
            var result = CreateBaseRequest<getInventoryStatusRequest>(PackageType.КодСоответствиеПФ, "Получение статуса описи");
            result.PackageBody = new getInventoryStatusRequestBody();
            result.PackageBody.System = GetSenderSystemBlock(externalSysId);
            result.PackageBody.Inventory = new getInventoryStatus();
            result.PackageBody.Inventory.Id = inventoryId;
            return result;
        }
    }
}
