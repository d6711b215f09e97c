/*
 * Sorts list items by one named property, read through reflection from each item's own type.
 * CustomListView assigns it as ListCollectionView.CustomSort. String properties use the Windows
 * StrCmpLogicalW comparison, in which runs of digits compare as numbers, so "doc2" comes before
 * "doc10". Other types compare through IComparable. Descending order swaps the two operands
 * instead of negating the result, and any exception while reading or comparing counts the items as
 * equal.
 */
namespace MELVILIA.AIS.App.WpfCustomControls
{
    internal sealed class BetterComparer : System.Collections.IComparer
    {
        private readonly string sortProperty;
        readonly System.ComponentModel.ListSortDirection sortDirection;

        [System.Runtime.InteropServices.DllImport("shlwapi.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        static extern int StrCmpLogicalW(string psz1, string psz2);

        public BetterComparer(string sortProperty, System.ComponentModel.ListSortDirection sortDirection)
        {
            this.sortProperty = sortProperty;
            this.sortDirection = sortDirection;
        }

        public int Compare(object x, object y)
        {
            System.Reflection.PropertyInfo propInfoX = x.GetType().GetProperty(this.sortProperty);
            System.Reflection.PropertyInfo propInfoY = y.GetType().GetProperty(this.sortProperty);
            // The type of x's property alone decides the branch, and y's value is then cast to the
            // same kind.
            if (propInfoX.PropertyType == typeof(string))
            {
                try
                {
                    string s1 = (string)propInfoX.GetValue(x);
                    string s2 = (string)propInfoY.GetValue(y);
                    if (this.sortDirection == System.ComponentModel.ListSortDirection.Ascending)
                        return StrCmpLogicalW(s1, s2);
                    return StrCmpLogicalW(s2, s1);
                }
                catch
                {
                    return 0;
                }
            }
            try
            {
                System.IComparable working = (System.IComparable)propInfoX.GetValue(x);
                System.IComparable comparandum = (System.IComparable)propInfoY.GetValue(y);
                if (this.sortDirection == System.ComponentModel.ListSortDirection.Ascending)
                    return working == null ? (comparandum == null ? 0 : -1) : working.CompareTo(comparandum);
                return comparandum == null ? (working == null ? 0 : -1) : comparandum.CompareTo(working);
            }
            catch
            {
                return 0;
            }
        }
    }

}
