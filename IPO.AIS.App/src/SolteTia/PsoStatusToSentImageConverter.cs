/*
 * Maps a PsoStatusKind to one of four sending icons, grouping several statuses onto one image;
 * statuses not listed and non-enum values return null.
 */
using System;
using System.Globalization;
using SolteTia.Enums;

namespace SolteTia
{
    internal class PsoStatusToSentImageConverter : BaseConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is PsoStatusKind)
            {
                var val = (PsoStatusKind)value;

                switch (val)
                {
                    // Queued, unknown-status and resend-processing PSOs share the resume icon.
                    // ResendIsProcessing here is a different member from ResentIsProcessing in the
                    // next group, which gets the pause icon.
                    case PsoStatusKind.InSendingQueue:
                    case PsoStatusKind.WaitUnknownStatus:
                    case PsoStatusKind.ResendIsProcessing:
                        return "/Images/16/ResumeSending16.png";
                    case  PsoStatusKind.Sending:
                    case  PsoStatusKind.Sent:
                    case  PsoStatusKind.ResentIsProcessing:
                        return "/Images/16/PauseSending16.png";
                    // Both failure kinds share the stop icon, while HasUnrecNotAfterResend alone
                    // gets the GetPsoStatus icon.
                    case  PsoStatusKind.Faild:
                    case  PsoStatusKind.ResentFaild:
                         return "/Images/16/StopSending16.png";
                    case PsoStatusKind.HasUnrecNotAfterResend:
                         return "/Images/16/GetPsoStatus16.png";
                }

            }
            return null;
        }
    }
}
