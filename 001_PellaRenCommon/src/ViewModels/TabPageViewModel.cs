using System.ComponentModel;
using EZMetrology.MVVM;

namespace PellaRen.Common.ViewModels
{
    /// <summary>
    /// Tab wrapper whose content is any object raising property change notifications, so a view can
    /// bind to whichever model it holds.
    /// </summary>
    public class TabPageViewModel : BindableBase
    {
        private string _tabText;
        public string TabText
        {
            get => _tabText;
            set => SetValue(ref _tabText, value);
        }

        private INotifyPropertyChanged _content;
        public INotifyPropertyChanged Content
        {
            get => _content;
            set => SetValue(ref _content, value);
        }

        public TabPageViewModel(string tabText, INotifyPropertyChanged content)
        {
            TabText = tabText;
            Content = content;
        }
    }
    /// <summary>
    /// Typed tab wrapper; the content must derive from BindableBase, and IsVisible tells whether the
    /// tab is the one on screen (the view binds it to the tab's selection), so a tab can be hidden
    /// without dropping its content model.
    /// </summary>
    public class TabPageViewModel<T> : BindableBase where T : BindableBase
    {
        private string _tabText;
        public string TabText
        {
            get => _tabText;
            set => SetValue(ref _tabText, value);
        }

        private T _contentVM;
        public T ContentVM
        {
            get => _contentVM;
            set => SetValue(ref _contentVM, value);
        }

        private bool _isVisible;
        public bool IsVisible
        {
            get => _isVisible;
            set => SetValue(ref _isVisible, value);
        }

        public TabPageViewModel(string tabText, T contentVM)
        {
            TabText = tabText;
            ContentVM = contentVM;
        }
    }
}
