// Stand-in for DevExpress's ListBoxEdit (outside library, not available): a WPF ListBox whose
// SelectedItems can be bound to a view model's list and is kept in step with it both ways.
using System.Collections;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.devexpress.com/winfx/2008/xaml/editors", "DevExpress.Xpf.Editors")]

namespace DevExpress.Xpf.Editors
{
    public class ListBoxEdit : ListBox
    {
        public static readonly new DependencyProperty SelectedItemsProperty = DependencyProperty.Register(nameof(SelectedItems), typeof(IList), typeof(ListBoxEdit),
            new PropertyMetadata(null, (d, e) => ((ListBoxEdit)d).OnSelectedItemsChanged((IList)e.OldValue, (IList)e.NewValue)));

        private bool syncing;

        public ListBoxEdit()
        {
            SelectionMode = SelectionMode.Extended;
        }

        public new IList SelectedItems
        {
            get => (IList)GetValue(SelectedItemsProperty);
            set => SetValue(SelectedItemsProperty, value);
        }

        private void OnSelectedItemsChanged(IList oldList, IList newList)
        {
            if (oldList is INotifyCollectionChanged o) o.CollectionChanged -= OnListChanged;
            if (newList is INotifyCollectionChanged n) n.CollectionChanged += OnListChanged;
            OnListChanged(null, null);
        }

        // The view model changed its list (e.g. cleared it): the selection follows.
        private void OnListChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (syncing) return;
            syncing = true;
            SetSelectedItems(SelectedItems ?? new object[0]);
            syncing = false;
        }

        // The user changed the selection: the view model's list follows.
        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);
            if (syncing || SelectedItems == null) return;
            syncing = true;
            foreach (object item in e.RemovedItems) SelectedItems.Remove(item);
            foreach (object item in e.AddedItems) SelectedItems.Add(item);
            syncing = false;
        }
    }
}
