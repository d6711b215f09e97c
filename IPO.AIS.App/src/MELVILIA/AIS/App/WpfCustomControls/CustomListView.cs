/*
 * A ListView over a GridView that sorts when a column header is clicked and draws an up or down
 * arrow in that header. The constructor loads the header templates and style from Generic.xaml.
 * OnInitialized applies them and listens for bubbling Click events. The sort key is the column's
 * DisplayMemberBinding path or, when there is none, the attached SortPropertyName. SortDirection
 * holds the direction the next click applies, _lastSortDirection holds the one last applied, and
 * _lastClickedColumn holds the column showing the arrow. Sorting sets a BetterComparer on the
 * items' default view.
 */
namespace MELVILIA.AIS.App.WpfCustomControls
{
    public sealed class CustomListView : System.Windows.Controls.ListView
    {
        #region Public Fields
        /// <summary>
        /// Attached to a GridViewColumn that has no DisplayMemberBinding, for example one with a
        /// CellTemplate, to name the item property to sort by.
        /// </summary>
        public static readonly System.Windows.DependencyProperty SortPropertyNameProperty =
            System.Windows.DependencyProperty.RegisterAttached("SortPropertyName", typeof(string),
                typeof(CustomListView), new System.Windows.UIPropertyMetadata(null));

        #endregion

        #region Private Fields
        private System.Windows.ResourceDictionary _resDictionary;
        private System.Windows.DataTemplate _hdrTemplWithoutArrow;
        private System.Windows.DataTemplate _hrdTemplWithArrowUp;
        private System.Windows.DataTemplate _hdrTemplWithArrowDown;
        private System.Windows.Style _hdrStyle;
        private bool _emptySort;
        /// <summary>
        /// The direction used by the last header sort. DoSort(true) reapplies it without toggling.
        /// </summary>
        private System.ComponentModel.ListSortDirection _lastSortDirection;
        /// <summary>
        /// Chooses between CustomSort with BetterComparer and plain SortDescriptions in Sort.
        /// </summary>
        private bool _useBetterSortComparer;

        private System.Windows.Controls.GridViewColumn _lastClickedColumn = null;
        private System.Windows.Controls.GridView _gv;
        #endregion

        #region Public Properties
        public bool SortEnabled { get; set; } = true;
        /// <summary>
        /// The column DoSort uses when no header has been clicked yet.
        /// </summary>
        public int SortColumnIndex { get; set; } = 0;
        /// <summary>
        /// The direction the next header sort applies. It flips after each such sort.
        /// </summary>
        public System.ComponentModel.ListSortDirection SortDirection { get; set; } = System.ComponentModel.ListSortDirection.Ascending;
        #endregion

        #region Constructor

        public CustomListView()
        {
            _useBetterSortComparer = true;

            _resDictionary = new System.Windows.ResourceDictionary();
            // Setting Source loads the dictionary at once, so each instance loads its own copy of
            // Generic.xaml.
            _resDictionary.Source = new System.Uri("IPO.AIS.App;component/WpfCustomControls/Generic.xaml",
                System.UriKind.RelativeOrAbsolute);

            if (_resDictionary.Source == null)
                throw new System.Exception("ResourceDictionary source is null");

            _hdrTemplWithoutArrow = _resDictionary["HeaderTemplateClean"] as System.Windows.DataTemplate;
            _hrdTemplWithArrowUp = _resDictionary["HeaderTemplateArrowUp"] as System.Windows.DataTemplate;
            _hdrTemplWithArrowDown = _resDictionary["HeaderTemplateArrowDown"] as System.Windows.DataTemplate;
            _hdrStyle = _resDictionary["SortableHeaderStyle"] as System.Windows.Style;
            
            // A missing key gives null through 'as'. The exceptions make the control fail at
            // construction instead of during the first sort.
            if (_hdrTemplWithoutArrow == null)
                throw new System.Exception("Template HeaderTemplateClean not fount");
            if (_hrdTemplWithArrowUp == null)
                throw new System.Exception("Template HeaderTemplateArrowUp not fount");
            if (_hdrTemplWithArrowDown == null)
                throw new System.Exception("Template HeaderTemplateArrowDown not fount");
            if (_hdrStyle == null)
                throw new System.Exception("Style SortableHeaderStyle not fount");


            // Stays true until the first sort, which ignores repeatSort.
            _emptySort = true;
            _lastSortDirection = SortDirection;
        }
        #endregion

        #region Public Events
        public event System.EventHandler OnBeforeColumnHeaderClicked;
        #endregion

        #region Public Methods
        public static string GetSortPropertyName(System.Windows.DependencyObject obj)
        {
            return (string)obj?.GetValue(SortPropertyNameProperty);
        }

        public static void SetSortPropertyName(System.Windows.DependencyObject obj, string value)
        {
            obj.SetValue(SortPropertyNameProperty, value);
        }

        /// ------------------------------------------------------------------------------------
        public void DoSort(bool repeatSort)
        {
            // Falls back to SortColumnIndex. This needs _gv, which only exists after OnInitialized
            // found a GridView.
            if (_lastClickedColumn == null)
                _lastClickedColumn = _gv.Columns[SortColumnIndex];
            // With repeatSort true and an earlier sort done, the last direction is reapplied and
            // the arrows and SortDirection are left unchanged.
            DoSortInternal(_lastClickedColumn, repeatSort);
        }

        /// ------------------------------------------------------------------------------------
        public void RepeatSort()
        {
            if (!SortEnabled)
                return;
            string sortPropName = string.Empty;
            // The path is read through dynamic dispatch. For a null _lastClickedColumn,
            // GetSortPropertyName(null) gives null and the method returns.
            dynamic o = _lastClickedColumn?.DisplayMemberBinding;
            if (o == null)
                sortPropName = GetSortPropertyName(_lastClickedColumn);
            else
                sortPropName = o.Path.Path as string;

            if (string.IsNullOrEmpty(sortPropName))
                return;
            
            // SortDirection holds the next direction, so it is flipped to the last one, used, then
            // flipped back. After an ascending sort it goes Descending, Ascending, sort,
            // Descending. Unlike DoSort(true), this does not read _lastSortDirection.
            SortDirection = SortDirection == System.ComponentModel.ListSortDirection.Ascending ? System.ComponentModel.ListSortDirection.Descending : System.ComponentModel.ListSortDirection.Ascending;
            Sort(sortPropName, SortDirection);
            SortDirection = SortDirection == System.ComponentModel.ListSortDirection.Ascending ? System.ComponentModel.ListSortDirection.Descending : System.ComponentModel.ListSortDirection.Ascending;
        }

        /// ------------------------------------------------------------------------------------
        public void ClearSorting()
        {
            // Removes the arrows only. The item order, _lastClickedColumn and SortDirection stay
            // as they are.
            if (_lastClickedColumn != null)
            {
                _lastClickedColumn.HeaderTemplate = _hdrTemplWithoutArrow;
            }
            foreach (System.Windows.Controls.GridViewColumn col in _gv.Columns)
            {
                col.HeaderTemplate = _hdrTemplWithoutArrow;
            }
        }

        /// ------------------------------------------------------------------------------------
        public void SetVisualSort(int colIndex)
        {
            // Draws an up arrow only. It neither sorts nor changes the stored state.
            System.Windows.Controls.GridViewColumn foundCol = _gv.Columns[colIndex];
            foundCol.HeaderTemplate = _hrdTemplWithArrowUp;
        }
        
        #endregion

        #region Private Methods
        /// ------------------------------------------------------------------------------------
        private void Header_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Click events from any button inside the list reach this handler. Only those whose
            // source is a column header are handled, and a header with no Column is ignored in
            // DoSortInternal.
            System.Windows.Controls.GridViewColumnHeader headerClicked = e.OriginalSource as System.Windows.Controls.GridViewColumnHeader;
            if (headerClicked != null)
            {
                // Raised with null sender and arguments before the sort.
                OnBeforeColumnHeaderClicked?.Invoke(null, null);

                DoSortInternal(headerClicked.Column, false);
            }
        }

        private void DoSortInternal(System.Windows.Controls.GridViewColumn gvColHeader, bool repeatSort)
        {
            if (!SortEnabled || gvColHeader == null)
                return;
            string sortPropName = string.Empty;

            dynamic o = gvColHeader.DisplayMemberBinding;
            if (o == null)
                sortPropName = GetSortPropertyName(gvColHeader);
            else
            {
                sortPropName = o.Path.Path as string;
            }

            if (string.IsNullOrEmpty(sortPropName))
            {
                return;
            }

            if (_emptySort)
            {
                Sort(sortPropName, SortDirection);
                gvColHeader.HeaderTemplate = SortDirection == System.ComponentModel.ListSortDirection.Ascending ?
                    _hrdTemplWithArrowUp : _hdrTemplWithArrowDown;
                // Columns are compared by Header objects. The earlier column loses its arrow.
                if (_lastClickedColumn != null && _lastClickedColumn.Header != gvColHeader.Header)
                    _lastClickedColumn.HeaderTemplate = _hdrTemplWithoutArrow;
                _lastClickedColumn = gvColHeader;
                _lastSortDirection = SortDirection;
                // The flip makes a second click on the same header reverse the order. It also
                // applies to other headers: after A is sorted ascending, clicking B sorts B
                // descending.
                SortDirection = SortDirection == System.ComponentModel.ListSortDirection.Ascending ?
                    System.ComponentModel.ListSortDirection.Descending : System.ComponentModel.ListSortDirection.Ascending;
                _emptySort = false;
            }
            else
            {
                if (repeatSort)
                {
                    Sort(sortPropName, _lastSortDirection);
                }
                else
                {
                    Sort(sortPropName, SortDirection);
                    gvColHeader.HeaderTemplate = SortDirection == System.ComponentModel.ListSortDirection.Ascending ?
                        _hrdTemplWithArrowUp : _hdrTemplWithArrowDown;
                    if (_lastClickedColumn != null && _lastClickedColumn.Header != gvColHeader.Header)
                        _lastClickedColumn.HeaderTemplate = _hdrTemplWithoutArrow;
                    _lastClickedColumn = gvColHeader;
                    _lastSortDirection = SortDirection;
                    SortDirection = SortDirection == System.ComponentModel.ListSortDirection.Ascending ?
                        System.ComponentModel.ListSortDirection.Descending : System.ComponentModel.ListSortDirection.Ascending;
                }
            }
        }

        /// ------------------------------------------------------------------------------------
        private void Sort(string propName, System.ComponentModel.ListSortDirection direction)
        {
            // Only sources that implement ICollection or ICollectionView are sorted. Any other
            // source is left unchanged.
            if (!string.IsNullOrEmpty(propName) 
                && (ItemsSource is System.Collections.ICollection || ItemsSource is System.ComponentModel.ICollectionView))
            {
                var collection = System.Windows.Data.CollectionViewSource.GetDefaultView(ItemsSource);
                if (collection != null)
                {
                    if (_useBetterSortComparer)
                    {
                        try
                        {
                            // The cast throws for views that are not a ListCollectionView, and the
                            // message is shown. Assigning CustomSort re-sorts the view, so no
                            // Refresh call is needed here.
                            var lcv = (System.Windows.Data.ListCollectionView)System.Windows.Data.CollectionViewSource.GetDefaultView(ItemsSource);
                            lcv.CustomSort = new BetterComparer(propName, direction);

                        }
                        catch (System.Exception e)
                        {
                            System.Windows.MessageBox.Show(e.Message, "Sort");
                        }
                    }
                    else
                    {
                        collection.SortDescriptions.Clear();
                        var sd = new System.ComponentModel.SortDescription(propName, direction);
                        collection.SortDescriptions.Add(sd);
                        collection.Refresh();
                    }
                }
            }
        }

        #endregion

        protected override void OnInitialized(System.EventArgs e)
        {
            base.OnInitialized(e);
            try
            {
                // If View is not a GridView, _gv stays null, the exception is swallowed and the
                // header setup is skipped. The Click handler below is still added.
                _gv = View as System.Windows.Controls.GridView;
                _gv.ColumnHeaderTemplate = _hdrTemplWithoutArrow;
                _gv.ColumnHeaderContainerStyle = _hdrStyle;  // Style for sorta
            }
            catch
            {
            }

            // Add handlers (do not use XAML for handlers, beacuse we must add Arrows and prepare custom sorting)
            AddHandler(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, new System.Windows.RoutedEventHandler(this.Header_Click));
        }
    }
}
