/*
 * Holds the details of one exchanged package as settable properties filled by the constructor:
 * direction, date, result, type, error code and text, and package ID. ImageKind turns the
 * direction and result into the resource path of an arrow icon for display.
 */
using SolteTia.Enums;
using SolteTia.WebService.IntegraService;
using System;

namespace SolteTia
{
    public class PackageModel
    {
        public PackageModel(bool isRequest
            , DateTime date
            , SentPackageResultKind sentResult
            , PackageType type
            , string errorCode
            , string errorText
            , Guid packageId)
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

        public PackageType Type { get; set; }

        public string ErrorCode { get; set; }

        public string ErrorText { get; set; }

        public Guid PackageId { get; set; }

        /// <summary>
        /// Requests always get the right-pointing green arrow. For anything else, the left-pointing
        /// arrow is blue only when SentResult is Success and red for every other result.
        /// </summary>
        public string ImageKind
        {
            get
            {
                if (IsRequest)
                {
                    return "/MELVILIA.AIS.App;component/Images/arrow_right_green_24.png";
                }
                else
                {
                    if (SentResult == SentPackageResultKind.Success)
                    {
                        return "/MELVILIA.AIS.App;component/Images/arrow_left_blue_24.png";
                    }
                    else
                    {
                        return "/MELVILIA.AIS.App;component/Images/arrow_left_red_24.png";
                    }
                }
            }
        }


    }
}
