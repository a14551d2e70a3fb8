/*
 * Wraps a bookmark child record for display: its fields are read-only pass-throughs, the name can
 * be set, and only rate raises a change notification.
 */
using System.ComponentModel;

namespace HEALER
{
    public class BookmarkChildView : INotifyPropertyChanged
    {
        double _rate;

        public SBookmarkChild ChildData { get; }
        public int ID => ChildData.ID;
        public int useridint => ChildData.useridint;
        public int bookmarkPid => ChildData.bookmarkPid;
        public string shcode => ChildData.shcode;
        public int soonsu => ChildData.soonsu;

        public string shname { get; set; }

        public double rate
        {
            get => _rate;
            // The equality check skips the event when the same value is assigned again, so bound
            // views refresh only on real changes.
            set { if (_rate != value) { _rate = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(rate))); } }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public BookmarkChildView(SBookmarkChild child, string name)
        {
            ChildData = child;
            shname = name;
            _rate = 0;
        }
    }
}
