/*
 * A string list that raises OnChanged after every insert, remove, replace or clear, passing
 * itself, so a listener can rebuild its backing text from the whole list.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Torvonix.SECS.AutoSecsHandler
{
    public class StringCollectionWithEvents : Collection<string>
    {

        public event ObjectChangedEventHandler OnChanged;

        object syncRangeUpdate = new object();
        bool _Updating = false;

        public StringCollectionWithEvents()
            : base()
        {
        }

        public StringCollectionWithEvents(IList<string> list)
            : base(list)
        {
        }

        protected override void ClearItems()
        {
            base.ClearItems();
            NotifyChanged();
        }

        protected override void InsertItem(int index, string item)
        {
            base.InsertItem(index, item);
            NotifyChanged();
        }

        protected override void RemoveItem(int index)
        {
            base.RemoveItem(index);
            NotifyChanged();
        }

        protected override void SetItem(int index, string item)
        {
            base.SetItem(index, item);
            NotifyChanged();
        }
        
        void NotifyChanged()
        {
            // Suppressed while AddRange runs, so a bulk add raises one event instead of one per
            // line.
            if (!_Updating && OnChanged != null)
            {
                OnChanged(this);
            }
        }

        public void AddRange(IEnumerable<string> list)
        {
            // The lock makes concurrent AddRange calls run one at a time; single-item edits do not
            // take it.
            lock (syncRangeUpdate)
            {
                _Updating = true;
                foreach (string s in list)
                {
                    Add(s);
                }
                _Updating = false;
                NotifyChanged();
            }
        }
    }
}
