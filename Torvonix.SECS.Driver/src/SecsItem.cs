/*
 * Holds one node of a SECS data item tree: a type tag, a name, an optional comment and either a
 * typed value array or a list of child items. The typed property setters and the Add and Insert
 * methods change the type tag, and every reader (GetValue, Duplicate and the text writers) picks
 * which backing field to use by switching on that tag. Children point back to their list through a
 * parent reference set when they are added. ToSml, ToSmlWithComment and ToXsc each walk the tree
 * recursively and indent each level with one more tab. Duplicate builds a deep copy, and
 * CopyNameFromSecsItem lays names and comments from a second tree onto this one by child position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Globalization;

namespace Torvonix.SECS.Driver
{
    /// <summary>
    /// Because the class is marked serializable, every field is part of the serialized graph,
    /// including the parent back-reference and the whole child list.
    /// </summary>
    [Serializable()]
    public class SecsItem
    {
        /// <summary>
        /// Format tags for an item; the stored tag decides which backing field the readers and
        /// writers use. Error and Variant are negative so they cannot clash with any of the
        /// nonnegative tags, and none of the switches below gives them a value array.
        /// </summary>
        public enum ItemType
        {
            List = 0,
            Binary = 8,
            Boolean = 9,
            Ascii = 16,
            JIS8 = 17,
            I1 = 25,
            I2 = 26,
            I4 = 28,
            I8 = 24,
            F8 = 32,
            F4 = 36,
            U1 = 41,
            U2 = 42,
            U4 = 44,
            U8 = 40,

            Error = -2,
            Variant = -1
        }

        /// <summary>
        /// Defaults to empty, so the text writers print nothing for it until a name is set; the
        /// error marker and the copy and name-transfer methods also write it.
        /// </summary>
        private string name = "";
        /// <summary>
        /// A new item starts as Variant: GetValue returns null for it, and the writers print an
        /// empty "&lt;V ...&gt;" element until a typed setter or Add changes it.
        /// </summary>
        private ItemType type = ItemType.Variant;
        /// <summary>
        /// Backing store for both Binary and JIS8; the type tag alone tells which one the bytes
        /// belong to. Like every value array here, it starts as a one-element zero array, so a
        /// getter returns a usable array even before any value is set.
        /// </summary>
        private byte[] binary = new byte[1] { 0 };
        private bool[] vbool = new bool[1] { false };
        private string ascii = "";
        private sbyte[] i1 = new sbyte[1] { 0 };
        private Int16[] i2 = new Int16[1] { 0 };
        private Int32[] i4 = new Int32[1] { 0 };
        private Int64[] i8 = new Int64[1] { 0 };
        private float[] f4 = new float[1] { 0 };
        private double[] f8 = new double[1] { 0 };
        private byte[] u1 = new byte[1] { 0 };
        private UInt16[] u2 = new UInt16[1] { 0 };
        private UInt32[] u4 = new UInt32[1] { 0 };
        private UInt64[] u8 = new UInt64[1] { 0 };
        /// <summary>
        /// Child items, used when the type is List. It is kept when the type changes to a scalar
        /// tag, so Count and GetChildList can still report children on a non-list item.
        /// </summary>
        private List<SecsItem> s2itemlist = new List<SecsItem>();
        /// <summary>
        /// Back-reference to the list that holds this item; Add and Insert set it, and Remove only
        /// acts on items whose parent is this instance.
        /// </summary>
        private SecsItem parent = null;

        /// <summary>
        /// Null until set; ToXsc writes it only when it is non-empty, while ToSmlWithComment
        /// appends it as is, and a null appends nothing.
        /// </summary>
        private string comment;

        /// <summary>
        /// Zero means that ToXsc writes no length marker; any other value is printed verbatim
        /// inside "[/n]" and is not checked against the 1 to 3 range.
        /// </summary>
        private Int32 lengthByteSize = 0;

        /// <summary>
        /// write value between [/ ] defines size of length of the item (1byte, 2bytes, 3bytes)
        /// </summary>
        public Int32 LengthByteSize
        {
            get { return lengthByteSize; }
            set { lengthByteSize = value; }
        }

        /// <summary>
        /// Read-only from outside; it changes only through the typed setters, Add, Insert,
        /// SetTypeToList and SetError.
        /// </summary>
        public ItemType Type
        {
            get { return type; }
        }

        public byte[] Binary
        {
            get { return binary; }
            // Each typed setter stores the array as given, with no copy and no null check, and
            // switches the tag. Arrays of the previous type stay in their fields but are ignored
            // from then on.
            set { binary = value; type = ItemType.Binary; }
        }

        public byte[] JIS8
        {
            get { return binary; }
            // Writes the same field as Binary, so setting JIS8 overwrites any binary bytes and the
            // other way round; only the tag differs.
            set { binary = value; type = ItemType.JIS8; }
        }

        public string ASCII
        {
            get { return ascii; }
            // A null assignment is stored as an empty string, so ToSml and ToXsc always print at
            // least "''" for ASCII items.
            set { ascii = value == null ? "" : value; type = ItemType.Ascii; }
        }

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public string Comment
        {
            get { return comment; }
            set { comment = value; }
        }

        public bool[] Bool
        {
            get { return vbool; }
            set { vbool = value; type = ItemType.Boolean; }
        }

        public SByte[] I1
        {
            get { return i1; }
            set { i1 = value; type = ItemType.I1; }
        }

        public Int16[] I2
        {
            get { return i2; }
            set { i2 = value; type = ItemType.I2; }
        }

        public Int32[] I4
        {
            get { return i4; }
            set { i4 = value; type = ItemType.I4; }
        }

        public Int64[] I8
        {
            get { return i8; }
            set { i8 = value; type = ItemType.I8; }
        }

        public UInt64[] U8
        {
            get { return u8; }
            set { u8 = value; type = ItemType.U8; }
        }

        public byte[] U1
        {
            get { return u1; }
            set { u1 = value; type = ItemType.U1; }
        }

        public UInt16[] U2
        {
            get { return u2; }
            set { u2 = value; type = ItemType.U2; }
        }

        public UInt32[] U4
        {
            get { return u4; }
            set { u4 = value; type = ItemType.U4; }
        }

        public float[] F4
        {
            get { return f4; }
            set { f4 = value; type = ItemType.F4; }
        }

        public double[] F8
        {
            get { return f8; }
            set { f8 = value; type = ItemType.F8; }
        }

        /// <summary>
        /// Counts the child list whatever the current type, so it is zero for a fresh scalar item
        /// but keeps the old count if a list item was later given a scalar value.
        /// </summary>
        public int Count
        {
            get { return s2itemlist.Count; }
        }

        public SecsItem this[int index]
        {
            // Non-list items yield null instead of throwing, but on a list an index outside
            // 0..Count-1 still throws from List<T>.
            get { return type == ItemType.List ? s2itemlist[index] : null; }
            // Assignments to a non-list item are dropped silently; the stored item's parent
            // reference is not updated here, unlike Add.
            set { if (type == ItemType.List) s2itemlist[index] = value; }
        }

        /// <summary>
        /// Looks children up by name with an ordinal string comparison and returns the first match
        /// only; a duplicate name further down is unreachable this way.
        /// </summary>
        public SecsItem this[string name]
        {
            get
            {
                if (type == ItemType.List)
                {
                    for (int i = 0; i < s2itemlist.Count; ++i)
                    {
                        if (s2itemlist[i].name == name) return s2itemlist[i];
                    }
                    // Null means either "no child with that name" or "this item is not a list";
                    // callers cannot tell these apart.
                    return null;
                }
                else return null;
            }
            // Replaces only the first child with the given name; if none matches, or the item is
            // not a list, nothing is added and the value is discarded.
            set
            {
                if (type == ItemType.List)
                {
                    for (int i = 0; i < s2itemlist.Count; ++i)
                    {
                        if (s2itemlist[i].name == name)
                        {
                            s2itemlist[i] = value;
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes the values separated by single spaces with no leading or trailing space, so {1,
        /// 2, 3} becomes "1 2 3" and an empty array adds nothing. This overload serves the Binary,
        /// JIS8 and U1 fields; the other overloads below follow the same pattern for their element
        /// types.
        /// </summary>
        private void ArrayToString(StringBuilder str, byte[] array)
        {
            bool first = true;
            foreach (byte j in array)
            {
                if (first)
                {
                    str.Append(j);
                    first = false;
                }
                else
                {
                    str.Append(" " + j);
                }
            }
        }

        private void ArrayToString(StringBuilder str, sbyte[] array)
        {
            bool first = true;
            foreach (sbyte j in array)
            {
                if (first)
                {
                    str.Append(j);
                    first = false;
                }
                else
                {
                    str.Append(" " + j);
                }
            }
        }

        private void ArrayToString(StringBuilder str, Int16[] array)
        {
            bool first = true;
            foreach (Int16 j in array)
            {
                if (first)
                {
                    str.Append(j);
                    first = false;
                }
                else
                {
                    str.Append(" " + j);
                }
            }
        }

        private void ArrayToString(StringBuilder str, UInt16[] array)
        {
            bool first = true;
            foreach (UInt16 j in array)
            {
                if (first)
                {
                    str.Append(j);
                    first = false;
                }
                else
                {
                    str.Append(" " + j);
                }
            }
        }

        private void ArrayToString(StringBuilder str, Int32[] array)
        {
            bool first = true;
            foreach (Int32 j in array)
            {
                if (first)
                {
                    str.Append(j);
                    first = false;
                }
                else
                {
                    str.Append(" " + j);
                }
            }
        }

        private void ArrayToString(StringBuilder str, UInt32[] array)
        {
            bool first = true;
            foreach (UInt32 j in array)
            {
                if (first)
                {
                    str.Append(j);
                    first = false;
                }
                else
                {
                    str.Append(" " + j);
                }
            }
        }

        /// <summary>
        /// Formats with the invariant culture, so 1.5f is always written "1.5" and never "1,5",
        /// whatever the machine's regional settings are.
        /// </summary>
        private void ArrayToString(StringBuilder str, float[] array)
        {
            bool first = true;

            foreach (float j in array)
            {
                if (first)
                {
                    str.Append(j.ToString(CultureInfo.InvariantCulture));
                    first = false;
                }
                else
                {
                    str.Append(" " + j.ToString(CultureInfo.InvariantCulture));
                }
            }
        }

        /// <summary>
        /// Same invariant formatting as the float overload, so F8 text output does not depend on
        /// the current culture.
        /// </summary>
        private void ArrayToString(StringBuilder str, double[] array)
        {
            bool first = true;
            foreach (double j in array)
            {
                if (first)
                {
                    str.Append(j.ToString(CultureInfo.InvariantCulture));
                    first = false;
                }
                else
                {
                    str.Append(" " + j.ToString(CultureInfo.InvariantCulture));
                }
            }
        }

        /// <summary>
        /// Booleans come out as "True" or "False", e.g. {true, false} becomes "True False".
        /// </summary>
        private void ArrayToString(StringBuilder str, bool[] array)
        {
            bool first = true;
            foreach (bool j in array)
            {
                if (first)
                {
                    str.Append(j);
                    first = false;
                }
                else
                {
                    str.Append(" " + j.ToString());
                }
            }
        }

        private void ArrayToString(StringBuilder str, Int64[] array)
        {
            bool first = true;
            foreach (Int64 j in array)
            {
                if (first)
                {
                    str.Append(j);
                    first = false;
                }
                else
                {
                    str.Append(" " + j);
                }
            }
        }

        private void ArrayToString(StringBuilder str, UInt64[] array)
        {
            bool first = true;
            foreach (UInt64 j in array)
            {
                if (first)
                {
                    str.Append(j);
                    first = false;
                }
                else
                {
                    str.Append(" " + j);
                }
            }
        }

        /// <summary>
        /// Marks the item as failed. Error has no case in GetValue or in the writers, so GetValue
        /// returns null, ToSml writes only the indentation and ToXsc writes the indentation plus
        /// any comment.
        /// </summary>
        public void SetError()
        {
            this.type = ItemType.Error;
            this.name = "Error !:";
        }

        /// <summary>
        /// Returns a new array built from the child list, so adding or removing elements in it does
        /// not change this item; the child objects themselves are shared.
        /// </summary>
        public SecsItem[] GetChildList()
        {
            return s2itemlist.ToArray();
        }

        /// <summary>
        /// Collapses one-element arrays to a boxed scalar and returns longer or empty arrays as
        /// they are. For example, I4 {5} gives the boxed int 5, while I4 {5, 6} and I4 {} both give
        /// the int[] itself, so callers must check the runtime type.
        /// </summary>
        public object GetValue()
        {
            switch (type)
            {
                case ItemType.Ascii:
                    return ascii;
                case ItemType.Binary:
                    return binary.Length == 1 ? binary[0] : (object)binary;
                case ItemType.Boolean:
                    return vbool.Length == 1 ? vbool[0] : (object)vbool;
                case ItemType.I1:
                    return i1.Length == 1 ? i1[0] : (object)i1;
                case ItemType.I2:
                    return i2.Length == 1 ? i2[0] : (object)i2;
                case ItemType.I4:
                    return i4.Length == 1 ? i4[0] : (object)i4;
                case ItemType.I8:
                    return i8.Length == 1 ? i8[0] : (object)i8;
                case ItemType.U1:
                    return u1.Length == 1 ? u1[0] : (object)u1;
                case ItemType.U2:
                    return u2.Length == 1 ? u2[0] : (object)u2;
                case ItemType.U4:
                    return u4.Length == 1 ? u4[0] : (object)u4;
                case ItemType.U8:
                    return u8.Length == 1 ? u8[0] : (object)u8;
                case ItemType.F4:
                    return f4.Length == 1 ? f4[0] : (object)f4;
                case ItemType.F8:
                    return f8.Length == 1 ? f8[0] : (object)f8;
                // JIS8 skips the one-element collapse and always returns the byte array through
                // the JIS8 property.
                case ItemType.JIS8:
                    return JIS8;
                // Lists return a new List<object> of the children's values in order, built
                // recursively, so nested lists give nested List<object> instances.
                case ItemType.List:
                {
                    List<object> values = new List<object>();
                    foreach (SecsItem child in this.s2itemlist)
                    {
                        values.Add(child.GetValue());
                    }
                    return values;
                }
            }

            // Reached for Variant and Error, which have no case above.
            return null;
        }

        /// <summary>
        /// Changes only the tag; any existing children are kept, and the value arrays are left
        /// untouched.
        /// </summary>
        public void SetTypeToList()
        {
            this.type = ItemType.List;
        }

        public void Add(SecsItem item)
        {
            // The tag switches to List before the null check, so Add(null) still turns a scalar
            // item into an empty list.
            this.type = ItemType.List;
            if (item == null) return;
            // The parent is overwritten without removing the item from any list that already holds
            // it.
            item.parent = this;
            s2itemlist.Add(item);
        }

        public void Remove(SecsItem item)
        {
            // Ignores null and any item whose parent is not this list; List<T>.Remove then deletes
            // only the first occurrence. The removed item's parent reference is left as it was.
            if (item == null || item.parent != this) return;
            s2itemlist.Remove(item);
        }

        /// <summary>
        /// Like Add, the type becomes List even when item is null. An index outside 0..Count throws
        /// from List&lt;T&gt; after the parent has already been set.
        /// </summary>
        public void Insert(int index, SecsItem item)
        {
            this.type = ItemType.List;
            if (item == null) return;
            item.parent = this;
            s2itemlist.Insert(index, item);
        }

        /// <summary>
        /// Does nothing for non-list items, so children kept after a type change cannot be cleared
        /// through this method; on a list, the type stays List afterwards.
        /// </summary>
        public void Clear()
        {
            if (this.type == ItemType.List)
            {
                if (this.s2itemlist != null)
                {
                    this.s2itemlist.Clear();
                }
            }
        }

        public string ToSml()
        {
            return ToSml(0);
        }

        /// <summary>
        /// Renders the item as indented text with one tab per nesting level and no names or
        /// comments. A list at depth 0 holding I4 {1} becomes "&lt;  L \r\n\t&lt;I4 1&gt;\r\n&gt;",
        /// with every child line followed by CRLF. Scalar tags use the lowercase "b", "f4" and "f8"
        /// forms here, unlike ToXsc.
        /// </summary>
        public string ToSml(int spacecount)
        {
            string str = "";

            if (type == ItemType.List)
            {
                // The opening "<  L " always ends with CRLF, even for an empty list, which
                // therefore prints as "<  L \r\n>".
                str += new string('\t', spacecount) + "<  L \r\n";
                foreach (SecsItem item in s2itemlist)
                {
                    // Each child is rendered one level deeper and then terminated, so the closing
                    // ">" always starts on its own line.
                    str += item.ToSml(spacecount + 1) + "\r\n";
                }
                str += new string('\t', spacecount) + ">";
            }
            else
            {
                StringBuilder s2item = new StringBuilder();
                // Error has no case, so an error item contributes only its indentation tabs.
                switch (type)
                {

                    case ItemType.Binary:
                        {
                            s2item.Append("<b ");
                            ArrayToString(s2item, binary);
                            s2item.Append(">");
                            break;
                        }
                    case ItemType.Boolean:
                        {
                            s2item.Append("<Boolean ");
                            ArrayToString(s2item, vbool);
                            s2item.Append(">");
                            break;
                        }
                    case ItemType.Variant:
                        {
                            s2item.Append("<V  >");
                            break;
                        }
                    case ItemType.Ascii:
                        {
                            // The string is placed between single quotes as is; quotes or line
                            // breaks inside it are not escaped.
                            s2item.Append("<A '" + ascii + "'>");
                            break;
                        }
                    case ItemType.F4:
                        {
                            s2item.Append("<f4 ");
                            ArrayToString(s2item, f4);
                            s2item.Append(">");
                            break;
                        }
                    case ItemType.F8:
                        {
                            s2item.Append("<f8 ");
                            ArrayToString(s2item, f8);
                            s2item.Append(">");
                            break;
                        }
                    case ItemType.I1:
                        {
                            s2item.Append("<I1 ");
                            ArrayToString(s2item, i1);
                            s2item.Append(">");
                            break;
                        }
                    case ItemType.I2:
                        {
                            s2item.Append("<I2 ");
                            ArrayToString(s2item, i2);
                            s2item.Append(">");
                            break;
                        }
                    case ItemType.I4:
                        {
                            s2item.Append("<I4 ");
                            ArrayToString(s2item, i4);
                            s2item.Append(">");
                            break;
                        }
                    case ItemType.I8:
                        {
                            s2item.Append("<I8 ");
                            ArrayToString(s2item, i8);
                            s2item.Append(">");
                            break;
                        }
                    case ItemType.JIS8:
                        {
                            s2item.Append("<JIS8 ");
                            ArrayToString(s2item, binary);
                            s2item.Append(">");
                            break;
                        }
                    case ItemType.U1:
                        {
                            s2item.Append("<U1 ");
                            ArrayToString(s2item, u1);
                            s2item.Append(">");
                            break;
                        }
                    case ItemType.U2:
                        {
                            s2item.Append("<U2 ");
                            ArrayToString(s2item, u2);
                            s2item.Append(">");
                            break;
                        }
                    case ItemType.U4:
                        {
                            s2item.Append("<U4 ");
                            ArrayToString(s2item, u4);
                            s2item.Append(">");
                            break;
                        }
                    case ItemType.U8:
                        {
                            s2item.Append("<U8 ");
                            ArrayToString(s2item, u8);
                            s2item.Append(">");
                            break;
                        }
                }
                str += new string('\t', spacecount) + s2item.ToString();
            }
            return str;
        }

        public string ToSmlWithComment()
        {
            return ToSmlWithComment(0);
        }

        /// <summary>
        /// Produces the same layout as ToSml, except that each scalar item's Comment is appended
        /// straight after its closing "&gt;" with no separator; list items print no comment of
        /// their own.
        /// </summary>
        public string ToSmlWithComment(int spacecount)
        {
            string str = "";

            if (type == ItemType.List)
            {
                str += new string('\t', spacecount) + "<  L \r\n";
                foreach (SecsItem item in s2itemlist)
                {
                    str += item.ToSmlWithComment(spacecount + 1) + "\r\n";
                }
                str += new string('\t', spacecount) + ">";
            }
            else
            {
                StringBuilder s2item = new StringBuilder();
                switch (type)
                {

                    case ItemType.Binary:
                        {
                            s2item.Append("<b ");
                            ArrayToString(s2item, binary);
                            s2item.Append(">");
                            break;
                        }
                    case ItemType.Boolean:
                        {
                            s2item.Append("<Boolean ");
                            ArrayToString(s2item, vbool);
                            s2item.Append(">");
                            break;
                        }
                    case ItemType.Variant:
                        {
                            s2item.Append("<V  >");
                            break;
                        }
                    case ItemType.Ascii:
                        {
                            s2item.Append("<A '" + ascii + "'>");
                            break;
                        }
                    case ItemType.F4:
                        {
                            s2item.Append("<f4 ");
                            ArrayToString(s2item, f4);
                            s2item.Append(">");
                            break;
                        }
                    case ItemType.F8:
                        {
                            s2item.Append("<f8 ");
                            ArrayToString(s2item, f8);
                            s2item.Append(">");
                            break;
                        }
                    case ItemType.I1:
                        {
                            s2item.Append("<I1 ");
                            ArrayToString(s2item, i1);
                            s2item.Append(">");
                            break;
                        }
                    case ItemType.I2:
                        {
                            s2item.Append("<I2 ");
                            ArrayToString(s2item, i2);
                            s2item.Append(">");
                            break;
                        }
                    case ItemType.I4:
                        {
                            s2item.Append("<I4 ");
                            ArrayToString(s2item, i4);
                            s2item.Append(">");
                            break;
                        }
                    case ItemType.I8:
                        {
                            s2item.Append("<I8 ");
                            ArrayToString(s2item, i8);
                            s2item.Append(">");
                            break;
                        }
                    case ItemType.JIS8:
                        {
                            s2item.Append("<JIS8 ");
                            ArrayToString(s2item, binary);
                            s2item.Append(">");
                            break;
                        }
                    case ItemType.U1:
                        {
                            s2item.Append("<U1 ");
                            ArrayToString(s2item, u1);
                            s2item.Append(">");
                            break;
                        }
                    case ItemType.U2:
                        {
                            s2item.Append("<U2 ");
                            ArrayToString(s2item, u2);
                            s2item.Append(">");
                            break;
                        }
                    case ItemType.U4:
                        {
                            s2item.Append("<U4 ");
                            ArrayToString(s2item, u4);
                            s2item.Append(">");
                            break;
                        }
                    case ItemType.U8:
                        {
                            s2item.Append("<U8 ");
                            ArrayToString(s2item, u8);
                            s2item.Append(">");
                            break;
                        }
                }
                // A null Comment appends nothing, so uncommented items match ToSml output exactly.
                s2item.Append(Comment);
                str += new string('\t', spacecount) + s2item.ToString();
            }
            return str;
        }

        public string ToXsc()
        {
            StringBuilder sbBuilder = new StringBuilder();
            ToXsc(sbBuilder, 0);
            return sbBuilder.ToString();
        }

        /// <summary>
        /// Appends the item to the caller's builder instead of returning a string, so a whole tree
        /// shares one buffer. Unlike ToSml it writes the item's name, an optional "[/n]" length
        /// marker from LengthByteSize, and any comment after " * ". For example, an I4 named CEID
        /// holding {1, 2} with LengthByteSize 2 becomes "&lt;I4 [/2] CEID 1 2&gt;".
        /// </summary>
        public void ToXsc(StringBuilder str, int spacecount)
        {
            string space = new string('\t', spacecount);


            if (type == ItemType.List)
            {
                // List headers show the name and comment but never a length marker, even when
                // LengthByteSize is set on the list.
                str.Append(space + "< L " + Name);
                if (!string.IsNullOrEmpty(Comment))
                {
                    str.Append(" * " + Comment);
                }
                // Line breaks here come from AppendLine and so use Environment.NewLine, while
                // ToSml always writes CRLF.
                str.AppendLine();
                foreach (SecsItem item in s2itemlist)
                {
                    item.ToXsc(str, spacecount + 1);
                    // Each child, including a nested list's closing ">", is followed by a line
                    // break before the parent's own ">".
                    str.AppendLine();
                }
                str.Append(space + ">");
            }
            else
            {
                str.Append(space);
                switch (type)
                {
                    case ItemType.Binary:
                        // With the default empty name the name slot is still written, so Binary
                        // {3} prints "<B  3>" with two spaces.
                        if (LengthByteSize == 0)
                        {
                            str.Append("<B " + Name + " ");
                            ArrayToString(str, binary);
                            str.Append(">");
                        }
                        else
                        {
                            str.Append("<B [/" + LengthByteSize + "] " + Name + " ");
                            ArrayToString(str, binary);
                            str.Append(">");
                        }
                        break;
                    case ItemType.Boolean:
                        if (LengthByteSize == 0)
                        {
                            str.Append("<Boolean " + Name + " ");
                            ArrayToString(str, vbool);
                            str.Append(">");
                        }
                        else
                        {
                            str.Append("<Boolean [/" + LengthByteSize + "] " + Name + " ");
                            ArrayToString(str, vbool);
                            str.Append(">");
                        }
                        break;

                    case ItemType.Variant:
                        if (LengthByteSize == 0)
                        {
                            // A Variant item has no value part, only its name and an optional
                            // length marker.
                            str.Append("<V " + Name + " >");
                        }
                        else
                        {
                            str.Append("<V [/" + LengthByteSize + "] " + Name + " >");
                        }
                        break;
                    case ItemType.Ascii:
                        if (LengthByteSize == 0)
                        {
                            // The name comes before the quoted text, e.g. "<A MDLN 'abc'>" for an
                            // item named MDLN holding "abc".
                            str.Append("<A " + Name + " '" + ascii + "'>");
                        }
                        else
                        {
                            str.Append("<A [/" + LengthByteSize + "] " + Name + " '" + ascii + "'>");
                        }
                        break;
                    case ItemType.F4:
                        if (LengthByteSize == 0)
                        {
                            str.Append("<F4 " + Name + " ");
                            ArrayToString(str, f4);
                            str.Append(">");
                        }
                        else
                        {
                            str.Append("<F4 [/" + LengthByteSize + "] " + Name + " ");
                            ArrayToString(str, f4);
                            str.Append(">");
                        }
                        break;
                    case ItemType.F8:
                        if (LengthByteSize == 0)
                        {
                            str.Append("<F8 " + Name + " ");
                            ArrayToString(str, f8);
                            str.Append(">");
                        }
                        else
                        {
                            str.Append("<F8 [/" + LengthByteSize + "] " + Name + " ");
                            ArrayToString(str, f8);
                            str.Append(">");
                        }
                        break;
                    case ItemType.I1:
                        if (LengthByteSize == 0)
                        {
                            str.Append("<I1 " + Name + " ");
                            ArrayToString(str, i1);
                            str.Append(">");
                        }
                        else
                        {
                            str.Append("<I1 [/" + LengthByteSize + "] " + Name + " ");
                            ArrayToString(str, i1);
                            str.Append(">");
                        }
                        break;
                    case ItemType.I2:
                        if (LengthByteSize == 0)
                        {
                            str.Append("<I2 " + Name + " ");
                            ArrayToString(str, i2);
                            str.Append(">");
                        }
                        else
                        {
                            str.Append("<I2 [/" + LengthByteSize + "] " + Name + " ");
                            ArrayToString(str, i2);
                            str.Append(">");
                        }
                        break;
                    case ItemType.I4:
                        if (LengthByteSize == 0)
                        {
                            str.Append("<I4 " + Name + " ");
                            ArrayToString(str, i4);
                            str.Append(">");
                        }
                        else
                        {
                            str.Append("<I4 [/" + LengthByteSize + "] " + Name + " ");
                            ArrayToString(str, i4);
                            str.Append(">");
                        }
                        break;
                    case ItemType.I8:
                        if (LengthByteSize == 0)
                        {
                            str.Append("<I8 " + Name + " ");
                            ArrayToString(str, i8);
                            str.Append(">");
                        }
                        else
                        {
                            str.Append("<I8 [/" + LengthByteSize + "] " + Name + " ");
                            ArrayToString(str, i8);
                            str.Append(">");
                        }
                        break;
                    case ItemType.JIS8:
                        if (LengthByteSize == 0)
                        {
                            str.Append("<JIS8 " + Name + " ");
                            ArrayToString(str, binary);
                            str.Append(">");
                        }
                        else
                        {
                            str.Append("<JIS8 [/" + LengthByteSize + "] " + Name + " ");
                            ArrayToString(str, binary);
                            str.Append(">");
                        }
                        break;
                    case ItemType.U1:
                        if (LengthByteSize == 0)
                        {
                            str.Append("<U1 " + Name + " ");
                            ArrayToString(str, u1);
                            str.Append(">");
                        }
                        else
                        {
                            str.Append("<U1 [/" + LengthByteSize + "] " + Name + " ");
                            ArrayToString(str, u1);
                            str.Append(">");
                        }
                        break;
                    case ItemType.U2:
                        if (LengthByteSize == 0)
                        {
                            str.Append("<U2 " + Name + " ");
                            ArrayToString(str, u2);
                            str.Append(">");
                        }
                        else
                        {
                            str.Append("<U2 [/" + LengthByteSize + "] " + Name + " ");
                            ArrayToString(str, u2);
                            str.Append(">");
                        }
                        break;
                    case ItemType.U4:
                        if (LengthByteSize == 0)
                        {
                            str.Append("<U4 " + Name + " ");
                            ArrayToString(str, u4);
                            str.Append(">");
                        }
                        else
                        {
                            str.Append("<U4 [/" + LengthByteSize + "] " + Name + " ");
                            ArrayToString(str, u4);
                            str.Append(">");
                        }
                        break;
                    case ItemType.U8:
                        if (LengthByteSize == 0)
                        {
                            str.Append("<U8 " + Name + " ");
                            ArrayToString(str, u8);
                            str.Append(">");
                        }
                        else
                        {
                            str.Append("<U8 [/" + LengthByteSize + "] " + Name + " ");
                            ArrayToString(str, u8);
                            str.Append(">");
                        }
                        break;
                    
                }
                // The comment is written for every scalar type, including Error and Variant, and
                // is skipped when null or empty.
                if (!string.IsNullOrEmpty(Comment))
                {
                    str.Append(" * " + Comment);
                }
            }
        }

        /// <summary>
        /// Copies this item's name and comment from the template and, for lists, recurses into the
        /// children by position. If this list has more children than the template, the extra ones
        /// reuse the template's last child; with 4 children against a template with 2, the template
        /// indices are 0, 1, 1, 1. Nothing is copied below this item when the template has no
        /// children.
        /// </summary>
        public void CopyNameFromSecsItem(SecsItem template)
        {
            try
            {
                this.name = template.name;
                this.Comment = template.Comment;
                if (this.type == ItemType.List)
                {
                    if (template.s2itemlist.Count > 0)
                    {
                        for (int i = 0; i < this.s2itemlist.Count; i++)
                        {
                            int idx = i;
                            if (i > template.s2itemlist.Count - 1)
                            {
                                idx = template.s2itemlist.Count - 1;
                            }
                            // The template's indexer returns null when the template is not a list,
                            // and the recursive call then throws on the null template; the handler
                            // below catches it.
                            this.s2itemlist[i].CopyNameFromSecsItem(template[idx]);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception, including a null template, is only written to the console. Names
                // copied before the failure stay in place, so the tree can end up only partly
                // renamed.
                Console.WriteLine(e.ToString());
            }
        }

        /// <summary>
        /// Builds a deep copy: value arrays and child items are new objects, so changing the copy
        /// does not affect this item. The copy starts detached with a null parent and a
        /// LengthByteSize of 0. Variant and Error have no case below, so both come out as a Variant
        /// copy that keeps the name and comment.
        /// </summary>
        public SecsItem Duplicate()
        {
            SecsItem copy = new SecsItem();
            if (type == ItemType.List)
            {
                copy.Comment = this.comment;
                copy.Name = this.name;
                if (this.s2itemlist.Count == 0)
                {
                    // Add is never called for an empty list, so the tag must be set directly or
                    // the copy would stay Variant.
                    copy.type = ItemType.List;
                }
                else
                {
                    foreach (SecsItem child in this.s2itemlist)
                    {
                        // Add switches the copy to List and makes each duplicated child point back
                        // to the copy as its parent.
                        copy.Add(child.Duplicate());
                    }
                }
            }
            else
            {
                switch (type)
                {
                    case ItemType.Binary:
                        {
                            byte[] values;
                            values = new byte[binary.Length];
                            for (int i = 0; i < values.Length; ++i)
                            {
                                values[i] = binary[i];
                            }
                            copy.Binary = values;
                            break;
                        }
                    case ItemType.Boolean:
                        {
                            bool[] values;
                            values = new bool[vbool.Length];
                            for (int i = 0; i < values.Length; ++i)
                            {
                                values[i] = vbool[i];
                            }
                            copy.Bool = values;
                            break;
                        }
                    case ItemType.Ascii:
                        {
                            // Builds a separate string instance from the characters instead of
                            // sharing the original reference.
                            copy.ASCII = new string(ASCII.ToCharArray());
                            break;
                        }
                    case ItemType.F4:
                        {
                            float[] values;
                            values = new float[f4.Length];
                            for (int i = 0; i < values.Length; ++i)
                            {
                                values[i] = f4[i];
                            }

                            copy.F4 = values;
                            break;
                        }
                    case ItemType.F8:
                        {
                            double[] values;
                            values = new double[f8.Length];
                            for (int i = 0; i < values.Length; ++i)
                            {
                                values[i] = f8[i];
                            }

                            copy.F8 = values;
                            break;
                        }
                    case ItemType.I1:
                        {
                            sbyte[] values;
                            values = new sbyte[i1.Length];
                            for (int i = 0; i < values.Length; ++i)
                            {
                                values[i] = i1[i];
                            }

                            copy.I1 = values;
                            break;
                        }
                    case ItemType.I2:
                        {
                            Int16[] values;
                            values = new Int16[i2.Length];
                            for (int i = 0; i < values.Length; ++i)
                            {
                                values[i] = i2[i];
                            }

                            copy.I2 = values;
                            break;
                        }
                    case ItemType.I4:
                        {
                            Int32[] values;
                            values = new Int32[i4.Length];
                            for (int i = 0; i < values.Length; ++i)
                            {
                                values[i] = i4[i];
                            }

                            copy.I4 = values;
                            break;
                        }
                    case ItemType.I8:
                        {
                            Int64[] values;
                            values = new Int64[i8.Length];
                            for (int i = 0; i < values.Length; ++i)
                            {
                                values[i] = i8[i];
                            }

                            copy.I8 = values;
                            break;
                        }
                    case ItemType.JIS8:
                        {
                            byte[] values;
                            values = new byte[binary.Length];
                            for (int i = 0; i < values.Length; ++i)
                            {
                                // Reads through the JIS8 property, which returns the same array as
                                // the binary field whose length sized the copy.
                                values[i] = JIS8[i];
                            }
                            copy.JIS8 = values;
                            break;
                        }
                    case ItemType.U1:
                        {
                            byte[] values;
                            values = new byte[u1.Length];
                            for (int i = 0; i < values.Length; ++i)
                            {
                                values[i] = u1[i];
                            }
                            copy.U1 = values;
                            break;
                        }
                    case ItemType.U2:
                        {
                            UInt16[] values;
                            values = new UInt16[u2.Length];
                            for (int i = 0; i < values.Length; ++i)
                            {
                                values[i] = u2[i];
                            }
                            copy.U2 = values;
                            break;
                        }
                    case ItemType.U4:
                        {
                            UInt32[] values;
                            values = new UInt32[u4.Length];
                            for (int i = 0; i < values.Length; ++i)
                            {
                                values[i] = u4[i];
                            }
                            copy.U4 = values;
                            break;
                        }
                    case ItemType.U8:
                        {
                            UInt64[] values;
                            values = new UInt64[u8.Length];
                            for (int i = 0; i < values.Length; ++i)
                            {
                                values[i] = u8[i];
                            }
                            copy.U8 = values;
                            break;
                        }
                }

                // Name and comment are applied after the value because the typed setters above
                // leave them untouched, so the order has no effect on the result.
                copy.Comment = this.comment;
                copy.Name = this.name;
            }
            return copy;
        }

        /// <summary>
        /// Gives a one-line label: lists show only "L " plus the name, with no children, and
        /// scalars show their full ToXsc text at depth 0. Both forms end with "_", e.g. "L R_" or
        /// "&lt;U1  3&gt;_".
        /// </summary>
        public override string ToString()
        {
            string str = "";

            if (Type == ItemType.List)
            {
                str += "L " + name + "_";
            }
            else
            {
                StringBuilder sbItem = new StringBuilder();
                ToXsc(sbItem, 0);
                str += sbItem.ToString() + "_";
            }

            return str;
        }
    }
}
