/*
 * Reads recently sent packets from the database and maps each one to an AisMonPacket row for the
 * monitoring tab, adding the reply time when a received package is linked.
 */
using EdExtensions;
using MELVILIA.AIS.App.ViewModels;
using SolteTia.Database;
using SolteTia.WebService;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;

namespace MELVILIA.AIS.App.Views.AppControls.TabsViewModels
{
    public sealed partial class Tab060_TransferMonitoringUC_ViewModel
    {
        /// <summary>
        /// Отправленные в АИС пакеты за последние LastDays дней (сегодня - первый день), новые первыми
        /// </summary>
        private List<AisMonPacket> GetAisMonPackets()
        {
            // With LastDays 7 the bound is midnight six days before today, so today and the six
            // earlier days are included.
            DateTime fromTs = DateTime.Today.AddDays(1 - LastDays);
            using (var db = new IPOContext(ContextHistoryKind.OnlyReading))
            {
                // Include loads Pso and ReceivedPackage with the query, so they stay readable
                // after the context is disposed. The first ToList ends the database part, letting
                // Select call helper methods in memory. A packet without Pso or a reply gets null
                // in those fields.
                return db.WEB_SENT_PACKAGES.Include(x => x.ReceivedPackage).Include(x => x.Pso)
                    .Where(x => x.DateOfTransmission >= fromTs)
                    .OrderByDescending(x => x.DateOfTransmission)
                    .ToList()
                    .Select(x => new AisMonPacket(x.Id, x.SentResult)
                    {
                        RequestTs = x.DateOfTransmission,
                        RequestType = PackageTypeHelper.GetPackageDescription(x.PackType),
                        RequestId = x.PacketId,
                        PsoNumber = x.Pso?.NumberIndex,
                        ForYear = x.Pso?.Year,
                        StorageKind = x.Pso?.StoreAttribute.GetDescription(),
                        ResponseTs = x.ReceivedPackage?.DateOfTransmission
                    })
                    .ToList();
            }
        }
    }
}
