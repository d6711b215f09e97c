using System;
using System.Globalization;
using SolteTia.Database;
using SolteTia.Enums;

namespace MELVILIA.AIS.App.Converters
{
    /// <summary>
    /// Maps a package status to the icon shown in the sending column; the path is a relative
    /// resource string for the image binding.
    /// </summary>
    internal class PsoStatusToSentImageConverter : BaseConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is PsoStatusKind)
            {
                var val = (PsoStatusKind)value;
                switch (val)
                {
                    // Statuses accepted for sending, autosending or rejection share the resume
                    // icon.
                    case PsoStatusKind.PSO_ACCEPTED_FOR_AUTOSENDING:
                    case PsoStatusKind.PSO_ACCEPTED_FOR_SENDING:
                    case PsoStatusKind.PSO_ACCEPTED_FOR_REJECTION:
                        return "/Images/16/ResumeSending16.png";

                    // Repeat and postponed states, manual or automatic, share the pause icon.
                    case PsoStatusKind.PSO_SEND_REPEAT1:
                    case PsoStatusKind.PSO_SEND_POSTPONED:
                    case PsoStatusKind.PSO_SEND_POSTPONED_AUTO:
                        return "/Images/16/PauseSending16.png";

                    case PsoStatusKind.PSO_SENDER_FAILURE:
                    case PsoStatusKind.PSO_ADRESSEE_FAILURE:
                        return "/Images/16/StopSending16.png";

                    case PsoStatusKind.PSO_STATUS_REQUESTED:
                        return "/Images/16/GetPsoStatus16.png";
                }
            }
            // Any other status or a non-PsoStatusKind value yields null, so no icon is shown.
            return null;
        }
    }
}
