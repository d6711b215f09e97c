/*
 * Holds one list row: an ISN that is fixed when the object is built, plus an index and a title
 * that can be changed later.
 */
namespace MELVILIA.AIS.App.ViewModels
{
    internal sealed class DeloListItemVM
    {
        public DeloListItemVM(int isn, string deloIndex, string title)
        {
            ISN = isn;
            DeloIndex = deloIndex;
            Title = title;
        }

        public int ISN { get; }
        public string DeloIndex { get; set; }
        public string Title { get; set; }
    }
}
