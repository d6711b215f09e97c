/*
 * Holds one package entry, either a sent request or a received reply, and picks an arrow icon for
 * it from the direction and the send result.
 */
using System;
using SolteTia.Enums;

namespace MELVILIA.AIS.App
{
    public class PackageModel
    {
        /// <summary>
        /// Copies each argument as given with no checks, so ErrorCode and ErrorText may be null.
        /// </summary>
        public PackageModel(bool isRequest, DateTime date, SentPackageResultKind sentResult,
            SolteTia.WebService.IntegraService.PackageType type, string errorCode, string errorText, Guid packageId)
        {
            IsRequest = isRequest;
            Date = date;
            SentResult = sentResult;
            Type = type;
            ErrorCode = errorCode;
            ErrorText = errorText;
            PackageId = packageId;
        }

        public bool IsRequest { get; set; }

        public DateTime Date { get; set; }

        public SentPackageResultKind SentResult { get; set; }

        public SolteTia.WebService.IntegraService.PackageType Type { get; set; }
        
        public string ErrorCode { get; set; }
        
        public string ErrorText { get; set; }

        public Guid PackageId { get; set; }

        /// <summary>
        /// Returns a component resource path. A request always gets the green right arrow. A reply
        /// gets the blue left arrow only for Принят_без_ошибок and the red one for any other
        /// SentResult.
        /// </summary>
        public string ImageKind
        {
            get
            {
                if (IsRequest)
                {
                    return "/IPO.AIS.App;component/Images/arrow_right_green_24.png";
                }
                else
                {
                    if (SentResult != SentPackageResultKind.Принят_без_ошибок)
                    {
                        return "/IPO.AIS.App;component/Images/arrow_left_red_24.png";
                    }
                    else
                    {
                        return "/IPO.AIS.App;component/Images/arrow_left_blue_24.png";
                    }
                }
            }
        }
    }
}
