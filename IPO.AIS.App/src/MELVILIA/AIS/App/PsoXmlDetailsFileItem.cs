/*
 * Immutable row describing one file: caption, signing flag, creation time, type, size, and the
 * Sostavil and Utverdil name and position strings, all set once in the constructor.
 */
using System;
using MELVILIA.AIS.App.ViewModels;

namespace MELVILIA.AIS.App
{
    public sealed class PsoXmlDetailsFileItem : BaseViewModel
    {
        public PsoXmlDetailsFileItem(int id, string caption, bool isSigned, DateTime createdTs, bool fileImg, string docType, long sizeInBytes,
            string sostavilFio, string sostavilPos, string utverdilFio, string utverdilPos)
        {
            Id = id;
            Caption = caption;
            IsSigned = isSigned;
            // Derived once from IsSigned: "+" when signed, an empty string otherwise. Neither
            // property has a setter, so the two cannot drift apart.
            IsSignedStr = IsSigned ? "+" : "";
            CreatedTs = createdTs;
            FileImg = fileImg;
            DocType = docType;
            SizeInBytes = sizeInBytes;
            SostavilFio = sostavilFio;
            SostavilPos = sostavilPos;
            UtverdilFio = utverdilFio;
            UtverdilPos = utverdilPos;
        }

        public int Id { get; }
        public string Caption { get; }
        public bool IsSigned { get; }
        public string IsSignedStr { get; }
        public DateTime CreatedTs { get; }
        public bool FileImg { get; }
        public string KindStr { get; }
        public string DocType { get; }
        public long SizeInBytes { get; }
        public string SostavilFio { get; }
        public string SostavilPos { get; }
        public string UtverdilFio { get; }
        public string UtverdilPos { get; }
    }
}
