/*
 * Immutable item holding a timestamp, a deletion flag and an id, all set once in the constructor.
 */
using MELVILIA.AIS.App.ViewModels;

namespace MELVILIA.AIS.App
{
    public sealed class PsoXmlComboImgDateItem : BaseViewModel
    {
        public PsoXmlComboImgDateItem(System.DateTime valueTs, bool isDeleted, int id)
        {
            ValueTs = valueTs;
            IsDeleted = isDeleted;
            Id = id;
        }

        public System.DateTime ValueTs { get; }
        public bool IsDeleted { get; }
        public int Id { get; }
    }
}
