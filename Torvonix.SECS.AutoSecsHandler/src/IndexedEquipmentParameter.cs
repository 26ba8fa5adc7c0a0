/*
 * Presents the items of an EquipmentParameterCollection whose Name equals one given name as a
 * collection. It stores only that name and the parent, and every member filters the parent again,
 * so the view reflects later changes. Adding stamps the item with the view's name and appends it
 * to the parent. Removing or clearing deletes matching items from the parent itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Torvonix.SECS.AutoSecsHandler
{
    public class IndexedEquipmentParameter : ICollection<EquipmentParameter>
    {
        private string _Name;
        private EquipmentParameterCollection _Parent = null;

        public int Count
        {
            get { return _Parent.Where(p => p.Name == _Name).Count(); }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public EquipmentParameter this[string varIndex]
        {
            get
            {
                // Returns the first item with this name whose Index equals varIndex, or null when
                // none matches.
                return _Parent.Where(p => p.Name == _Name).FirstOrDefault(p => p.Index == varIndex);
            }
        }
        public IndexedEquipmentParameter(string varName, EquipmentParameterCollection parent)
        {
            _Parent = parent;
            _Name = varName;
        }

        public void Add(EquipmentParameter item)
        {
            // Overwrites the item's Name, so an item that had another name moves into this view.
            item.Name = _Name;
            _Parent.Add(item);
        }

        public bool Remove(EquipmentParameter item)
        {
            if (item.Name == _Name)
            {
                return _Parent.Remove(item);
            }
            else
            {
                return false;
            }
        }

        public void Clear()
        {
            // ToList takes a snapshot first, because removing from the parent while enumerating
            // the live filter would invalidate the enumerator.
            foreach (var item in _Parent.Where(p => p.Name == _Name).ToList())
            {
                _Parent.Remove(item);
            }
        }

        public bool Contains(EquipmentParameter item)
        {
            return _Parent.Where(p => p.Name == _Name).Contains(item);
        }

        public void CopyTo(EquipmentParameter[] dest, int arrayIndex)
        {
            // Writes the matching items consecutively from arrayIndex without checking space; an
            // array too small throws IndexOutOfRangeException.
            int i = arrayIndex;
            foreach (var param in _Parent.Where(p => p.Name == _Name))
            {
                dest[i] = param;
                i++;
            }
        }

        IEnumerator<EquipmentParameter> IEnumerable<EquipmentParameter>.GetEnumerator()
        {
            return _Parent.Where(p => p.Name == _Name).GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return _Parent.Where(p => p.Name == _Name).GetEnumerator();
        }
    }
}
