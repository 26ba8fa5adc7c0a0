/*
 * Converts SECS data items between three forms: the binary item encoding, SML text such as "<L <U1
 * 5>>", and the SecsItem tree. In the binary form each item starts with a format byte. Its upper
 * six bits are a type code and its lower two bits count the length bytes, which follow most
 * significant first and precede the data. Binary input is copied into a MemoryStream and read
 * recursively, into a SecsItem or straight into SML text; each recursive call advances the same
 * stream position. SML text is cut into bracket fragments and walked with a stack of open items,
 * and the numeric value helpers parse each scalar. Output bytes come from a SecsItem through
 * convertSecsItemToByte and addItemHeader, with multi-byte values reversed both ways.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Collections;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
namespace Torvonix.SECS.Driver
{
    public class SecsItemHelper
    {
        /// <summary>
        /// Shared by all static members; only getLenByte writes to it, to log an exception it
        /// swallows.
        /// </summary>
        private static log4net.ILog logger = log4net.LogManager.GetLogger("Torvonix.SECS.Driver");

        #region Convert Byte to SML

        /// <summary>
        /// Convert Byte Array to Sml String
        /// </summary>
        /// <param name="byteArray">in byte data</param>
        /// <returns>Output of sml data</returns>
        public static string FromByteToSml(byte[] byteArray)
        {
            string sml = "";
            try
            {
                // Copying into a fresh stream and rewinding to position 0 lets the recursive
                // reader start at the first format byte. A null array fails at byteArray.Length
                // inside the try, so it too comes out as the wrapping exception below. Only the
                // first top-level item is rendered; any bytes after it are ignored.
                MemoryStream byteArrayStream = new MemoryStream();
                byteArrayStream.Write(byteArray, 0, byteArray.Length);
                byteArrayStream.Position = 0;
                sml = FromMemoryStreamToSml(byteArrayStream);
            }
            catch (Exception ex)
            {
                // Every failure is rethrown as a plain Exception with the cause in InnerException.
                // That includes the InvalidDataException from checkItemLength and the
                // InsufficientExecutionStackException for very deep nesting, so callers must
                // inspect InnerException to tell them apart.
                throw new Exception("Error converting Byte to SML", ex);
            }
            return sml;
        }

        #endregion
        
        #region Convert Byte Array to SecsItem
        /// <summary>
        /// Convert a byte array to SecsItem
        /// </summary>
        /// <param name="byteArray"></param>
        /// <returns>SecsItem object in SecsItem.cs</returns>
        public static SecsItem FromByteToSecsItem(byte[] byteArray)
        {
            // An empty array gives a default SecsItem instead of an error, and a null array throws
            // NullReferenceException here. Unlike FromByteToSml, decoding exceptions from this
            // method are not wrapped.
            if (byteArray.Length == 0)
            {
                return new SecsItem();
            }
            // Only the first top-level item is decoded. Any bytes after it stay unread and are
            // ignored.
            MemoryStream byteArrayStream = new MemoryStream();
            byteArrayStream.Write(byteArray, 0, byteArray.Length);
            byteArrayStream.Position = 0;
            return FromMemoryStreamToSecsItem(byteArrayStream);
        }
        #endregion

        #region Convert SML to byte array
        /// <summary>
        /// Convert SML to byte array
        /// </summary>
        /// <param name="s">sml data</param>
        /// <returns></returns>
        public static byte[] FromSmlToByte(string s)
        {
            // When the text holds no item, FromSmlToSecsItem returns null and FromSecsItemToByte
            // passes that on, so the result is null, not an empty array. Only the first top-level
            // item of the text is encoded.
            SecsItem sitem = FromSmlToSecsItem(s);
            return FromSecsItemToByte(sitem);
        }
        #endregion

        #region Convert SML to SecsItem
        /// <summary>
        /// Convert SML to SecsItem
        /// </summary>
        /// <param name="s">SML Data</param>
        /// <returns>SecsItem</returns>
        public static SecsItem FromSmlToSecsItem(string s)
        {
            // Matches one or more asterisks followed only by spaces up to the end of a fragment.
            // For example "U1 5 *" becomes "U1 5 ", while a fragment such as "* note", where text
            // follows the asterisk, is kept for the comment handling in the parser.
            string pattern = @"\*+( )*$";
            char[] charSeparators = new char[] { '<', '>' };


            // Splitting on '<' and '>' leaves one fragment per item and drops the brackets. A
            // fragment that holds only whitespace, such as the " " in "> >", later becomes empty
            // after trimming and tells the parser to close the current item. A '>' directly
            // followed by a bracket ("><" or ">>") first gets a space after it, so that it too
            // closes its item; RemoveEmptyEntries then drops only the empty ends.
            string[] sitems = Regex.Replace(s, ">(?=[<>])", "> ").Split(charSeparators, StringSplitOptions.RemoveEmptyEntries);
            List<string> sItemsProcessed = new List<string>();

            // Each fragment is kept in its original order, because the parser's nesting depends on
            // the order of opening and blank fragments.
            foreach (string split in sitems)
            {
                string sitemProcessed = split;

                //remove trailing '*'
                if (Regex.Match(sitemProcessed, pattern, RegexOptions.Compiled).Success)
                    sitemProcessed = Regex.Replace(split, pattern, "");

                sItemsProcessed.Add(sitemProcessed);
            }
            
            #region SecsItem<->SML parser
            // The parser hangs top-level items under this throwaway root, which also sits at the
            // bottom of its parent stack.
            SecsItem sitem = new SecsItem();
            
            //Set the name of the rootSecsItem
            sitem.Name = "root";

            // For "<L <U1 5>>" the fragments are "L ", "U1 5" and " ". The list opens under the
            // root, the U1 is added under the list, and the blank closes the U1. The list is left
            // as the root's only child, and that first child is what the method returns, or null
            // if there is none.
            processTokenSmlToSecsItem(sItemsProcessed.ToArray<string>(), sitem);

            #endregion

            //Return the first child of the root node
            return sitem.GetChildList().FirstOrDefault();
        }
        #endregion

        #region Convert Secs Item  to Byte
        /// <summary>
        /// Convert a Secsitem to byte
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public static byte[] FromSecsItemToByte(SecsItem item)
        {
            // A null item gives a null result rather than an empty array, so callers that write
            // the result out must handle null.
            if (item == null)
            {
                return null;
            }
            return SecsItemHelper.convertSecsItemToByte(item);
        }
        #endregion

        #region Private Methods

        #region Convert Memory Stream To SecsItem
        /// <summary>
        /// Convert Memory Stream to SecsItem
        /// </summary>
        /// <param name="byteArrayStream">input memorystream</param>
        /// <returns>SecsItem for program control</returns>
        private static SecsItem FromMemoryStreamToSecsItem(MemoryStream byteArrayStream)
        {
            // Throws InsufficientExecutionStackException before the thread stack is exhausted.
            // Each nested list costs one more level of recursion, so deeply nested input fails
            // cleanly here.
            RuntimeHelpers.EnsureSufficientExecutionStack();
            SecsItem sitem = new SecsItem();
            byte[] typeByte = new byte[1];
            // If the stream is already at its end, Read leaves typeByte[0] at zero, so the item is
            // decoded from a zero format byte with no length bytes.
            byteArrayStream.Read(typeByte, 0, 1);
            // The format byte splits into a type code in its upper six bits and a count of 0 to 3
            // length bytes in its lower two. For example 0x41 gives type code 16 and one length
            // byte.
            SecsItem.ItemType type = getItemType(typeByte[0]);
            int lenSize = getLenSize(typeByte[0]);
            // len is a byte count for scalar types but a child count for lists. checkItemLength
            // throws InvalidDataException when len is larger than the bytes left in the stream, so
            // the reads below cannot run past the end.
            int len = checkItemLength(byteArrayStream, getLenByte(byteArrayStream, lenSize));

            switch (type)
            {
                case SecsItem.ItemType.Ascii:   // String
                    byte[] ascii = new byte[len];
                    string asciiString = "";
                    // Each byte becomes the char with the same code, 0 to 255, and no text
                    // encoding is applied. The string is built by repeated concatenation, one char
                    // per step.
                    for (int i = 0; i < len; i++)
                    {
                        asciiString = asciiString + readChar(byteArrayStream).ToString();
                    }
                    sitem.ASCII = asciiString;
                    break;

                case SecsItem.ItemType.JIS8:
                    byte[] jisArray = new byte[len];
                    // Read copies the len bytes as they stand; the length check has already shown
                    // that they are present.
                    byteArrayStream.Read(jisArray, 0, len);
                    sitem.JIS8 = jisArray;
                    break;

                case SecsItem.ItemType.Binary:  // Hex
                    byte[] binArray = new byte[len];
                    byteArrayStream.Read(binArray, 0, len);
                    sitem.Binary = binArray;
                    break;

                case SecsItem.ItemType.Boolean:
                    Boolean[] boolArray = new Boolean[len];
                    for (int i = 0; i < len; i++)
                    {
                        // Any non-zero byte reads as true; only 0 reads as false.
                        boolArray[i] = readBool(byteArrayStream);
                    }
                    sitem.Bool = boolArray;
                    break;

                case SecsItem.ItemType.F4:
                    // The element count is len / 4. For a length that is not a multiple of four,
                    // such as 6, one float is read and the two leftover bytes stay in the stream.
                    // The next read then takes them as the start of the next item. The same holds
                    // for every multi-byte type below.
                    float[] float_array = new float[len / 4];
                    for (int i = 0; i < len / 4; i++)
                    {
                        float_array[i] = readFloat(byteArrayStream);
                    }
                    sitem.F4 = float_array;
                    break;

                case SecsItem.ItemType.F8:
                    // Eight bytes per element, each group reversed by readFloat8 before being read
                    // as a double; len 16 gives two values.
                    double[] double_array = new double[len / 8];
                    for (int i = 0; i < len / 8; i++)
                    {
                        double_array[i] = readFloat8(byteArrayStream);
                    }
                    sitem.F8 = double_array;
                    break;

                case SecsItem.ItemType.U1:
                    byte[] ubyte = new byte[len];
                    byteArrayStream.Read(ubyte, 0, len);
                    sitem.U1 = ubyte;
                    break;

                case SecsItem.ItemType.U2:
                    // Two bytes per element, so len 6 gives three values read most significant
                    // byte first.
                    ushort[] ushortArray = new ushort[len / 2];
                    for (int i = 0; i < len / 2; i++)
                    {
                        ushortArray[i] = readUShort(byteArrayStream);
                    }
                    sitem.U2 = ushortArray;
                    break;

                case SecsItem.ItemType.U4:
                    uint[] uintArray = new uint[len / 4];
                    for (int i = 0; i < len / 4; i++)
                    {
                        uintArray[i] = readUInt(byteArrayStream);
                    }
                    sitem.U4 = uintArray;
                    break;

                case SecsItem.ItemType.U8:
                    ulong[] ulongArray = new ulong[len / 8];
                    for (int i = 0; i < len / 8; i++)
                    {
                        ulongArray[i] = readULong(byteArrayStream);
                    }
                    sitem.U8 = ulongArray;
                    break;

                case SecsItem.ItemType.I1:
                    // Each byte is reinterpreted as signed, so 0xFF reads as -1 and 0x80 as -128.
                    sbyte[] sbyteArray = new sbyte[len];
                    for (int i = 0; i < len; i++)
                    {
                        sbyteArray[i] = readSbyte(byteArrayStream);
                    }
                    sitem.I1 = sbyteArray;
                    break;

                case SecsItem.ItemType.I2:
                    short[] shortArray = new short[len / 2];
                    for (int i = 0; i < len / 2; i++)
                    {
                        shortArray[i] = readShort(byteArrayStream);
                    }
                    sitem.I2 = shortArray;
                    break;

                case SecsItem.ItemType.I4:
                    int[] int32Array = new int[len / 4];
                    for (int i = 0; i < len / 4; i++)
                    {
                        int32Array[i] = readInt(byteArrayStream);
                    }
                    sitem.I4 = int32Array;
                    break;

                case SecsItem.ItemType.I8:
                    Int64[] int64Array = new Int64[len / 8];
                    for (int i = 0; i < len / 8; i++)
                    {
                        int64Array[i] = readLong(byteArrayStream);
                    }
                    sitem.I8 = int64Array;
                    break;

                case SecsItem.ItemType.List:

                    // An empty list gets no child: Add(null) only makes the item a list.
                    if (len == 0)
                    {
                        sitem.Add(null);
                    }
                    else
                    {
                        // For a list, len counts child items rather than bytes. Each child is read
                        // recursively from the current stream position, so the children must
                        // follow the list header back to back. A child that is itself a list
                        // consumes its whole subtree before the next sibling is read.
                        for (int i = 0; i < len; i++)
                        {
                            sitem.Add(FromMemoryStreamToSecsItem(byteArrayStream));
                        }
                    }
                    break;
            }
            return sitem;
        }
        #endregion

        #region Add header

        /// <summary>
        /// addItemHeader add the filed type and the size into stream
        /// </summary>
        private static void addItemHeader(MemoryStream stream, SecsItem.ItemType type, int itemCount, int itemSize)
        {
            // totalByte is the data size in bytes for scalars; for lists the caller passes the
            // child count with a size of 1. Totals under 256 use one length byte, under 65526 two,
            // and under 16777216 three. Totals from 65526 to 65535 therefore take three bytes.
            int lenSize = 1;
            int totalByte = itemCount * itemSize;
            if (totalByte < 256)
            {
                lenSize = 1;
            }
            else if (totalByte < 65536 - 10)
            {
                lenSize = 2;
            }
            else if (totalByte < 16777216)
            {
                lenSize = 3;
            }
            // The type code goes into the upper six bits and the length-byte count into the lower
            // two, the inverse of getItemType and getLenSize. The addition cannot carry into the
            // type bits because lenSize is at most 3.
            int itemHeader = ((int)type << 2) + lenSize;

            stream.WriteByte((byte)itemHeader);

            // GetBytes returns the four bytes of totalByte in the host's byte order, least
            // significant first on a little-endian host.
            byte[] header = BitConverter.GetBytes(totalByte);
            if (!BitConverter.IsLittleEndian)
            {
                for (int i = 0; i < lenSize; i++)
                {
                    stream.WriteByte(header[i]);
                }
            }
            else
            {
                // On a little-endian host the lowest lenSize bytes are written from most to least
                // significant. For example 300 with lenSize 2 is written 01 2C, which getLenByte
                // reads back as 300.
                for (int i = lenSize - 1; i >= 0; i--)
                {
                    stream.WriteByte(header[i]);
                }
            }
        }

        #endregion

        #region Convert SecsItem to byte
        /// <summary>
        /// convertSecsItemToByte convert the data to byte 
        /// </summary>
        private static byte[] convertSecsItemToByte(SecsItem sitem)
        {
            // The stream grows as needed. An item whose Type matches no case below produces an
            // empty array with no header at all.
            MemoryStream memory = new MemoryStream();

            switch (sitem.Type)
            {
                case SecsItem.ItemType.Boolean:   // boolean

                    // Booleans go out as one byte each, 1 for true and 0 for false, and readBool
                    // maps any non-zero byte back to true.
                    addItemHeader(memory, sitem.Type, sitem.Bool.Length, 1);
                    for (int i = 0; i < sitem.Bool.Length; i++)
                    {
                        byte boolData = (sitem.Bool[i] == true ? (byte)1 : (byte)0);
                        memory.WriteByte(boolData);
                    }
                    break;

                case SecsItem.ItemType.Binary:
                case SecsItem.ItemType.JIS8:  // binary      
                    // JIS8 shares this case, so a JIS8 item is written from its Binary array under
                    // its own JIS8 type code.
                    addItemHeader(memory, sitem.Type, sitem.Binary.Length, 1);
                    memory.Write(sitem.Binary, 0, sitem.Binary.Length);
                    break;

                case SecsItem.ItemType.I1: // char
                    addItemHeader(memory, sitem.Type, sitem.I1.Length, 1);         // write sbyte type
                    for (int i = 0; i < sitem.I1.Length; i++)
                    {
                        // The cast keeps the two's-complement bits, so -1 goes out as 0xFF, the
                        // inverse of readSbyte.
                        memory.WriteByte((byte)sitem.I1[i]);
                    }
                    break;

                case SecsItem.ItemType.I2: // int16
                    addItemHeader(memory, sitem.Type, sitem.I2.Length, 2);         // write i2 item
                    for (int i = 0; i < sitem.I2.Length; i++)
                    {
                        // GetBytes gives host order, and reversing puts the most significant byte
                        // first on a little-endian host. For example 258 (0x0102) is written 01
                        // 02, which readShort turns back into 258.
                        byte[] inInt16Array = BitConverter.GetBytes(sitem.I2[i]);
                        Array.Reverse(inInt16Array);
                        memory.Write(inInt16Array, 0, inInt16Array.Length);
                    }

                    break;
                case SecsItem.ItemType.I4: // int32
                    // Four bytes per element, so the header length is four times the element
                    // count: three values give a length of 12.
                    addItemHeader(memory, sitem.Type, sitem.I4.Length, 4);    // write i4 item
                    for (int i = 0; i < sitem.I4.Length; i++)
                    {
                        byte[] intArray = BitConverter.GetBytes(sitem.I4[i]);
                        Array.Reverse(intArray);
                        memory.Write(intArray, 0, intArray.Length);
                    }
                    break;

                case SecsItem.ItemType.I8: // int64
                    // Eight bytes per element, reversed the same way as the shorter integer types
                    // and read back by readLong.
                    addItemHeader(memory, sitem.Type, sitem.I8.Length, 8);        // write i8 item
                    for (int i = 0; i < sitem.I8.Length; i++)
                    {
                        byte[] inInt64Array = BitConverter.GetBytes(sitem.I8[i]);
                        Array.Reverse(inInt64Array);
                        memory.Write(inInt64Array, 0, inInt64Array.Length);
                    }
                    break;

                case SecsItem.ItemType.U1:  // byte
                    addItemHeader(memory, sitem.Type, sitem.U1.Length, 1);         // write byte type
                    for (int i = 0; i < sitem.U1.Length; i++)
                    {
                        memory.WriteByte(sitem.U1[i]);
                    }
                    break;

                case SecsItem.ItemType.U2: // uint16
                    // Unsigned values use the same reversal as the signed ones, and readUShort
                    // undoes it.
                    addItemHeader(memory, sitem.Type, sitem.U2.Length, 2);         // write u2 item
                    for (int i = 0; i < sitem.U2.Length; i++)
                    {
                        byte[] ushortArray = BitConverter.GetBytes(sitem.U2[i]);
                        Array.Reverse(ushortArray);
                        memory.Write(ushortArray, 0, ushortArray.Length);
                    }
                    break;

                case SecsItem.ItemType.U4: // uint32
                    addItemHeader(memory, sitem.Type, sitem.U4.Length, 4);    // write u4 item
                    for (int i = 0; i < sitem.U4.Length; i++)
                    {
                        byte[] uintArray = BitConverter.GetBytes(sitem.U4[i]);
                        Array.Reverse(uintArray);
                        memory.Write(uintArray, 0, uintArray.Length);
                    }
                    break;

                case SecsItem.ItemType.U8: // uint64
                    addItemHeader(memory, sitem.Type, sitem.U8.Length, 8);        // write u8 item
                    for (int i = 0; i < sitem.U8.Length; i++)
                    {
                        byte[] uint64Array = BitConverter.GetBytes(sitem.U8[i]);
                        Array.Reverse(uint64Array);
                        memory.Write(uint64Array, 0, uint64Array.Length);
                    }
                    break;

                case SecsItem.ItemType.F4:  // Float
                    addItemHeader(memory, sitem.Type, sitem.F4.Length, 4);        // write f4item
                    for (int i = 0; i < sitem.F4.Length; i++)
                    {
                        // The float's IEEE 754 bits are written whole and reversed like the
                        // integers, so readFloat restores exactly the same value.
                        byte[] f4 = BitConverter.GetBytes(sitem.F4[i]);
                        Array.Reverse(f4);
                        memory.Write(f4, 0, f4.Length);
                    }
                    break;

                case SecsItem.ItemType.F8:
                    addItemHeader(memory, sitem.Type, sitem.F8.Length, 8);        // write f8item
                    for (int i = 0; i < sitem.F8.Length; i++)
                    {
                        // Doubles are written as their full eight-byte bit pattern, so no
                        // precision is lost on the way to readFloat8.
                        byte[] f8 = BitConverter.GetBytes(sitem.F8[i]);
                        Array.Reverse(f8);
                        memory.Write(f8, 0, f8.Length);
                    }
                    break;
                case SecsItem.ItemType.Ascii:
                    // A null ASCII string is written as an item with a zero length and no data
                    // bytes.
                    addItemHeader(memory, sitem.Type, (sitem.ASCII ?? "").Length, 1);
                    char[] asciiCharArray = (sitem.ASCII ?? "").ToCharArray();
                    for (int i = 0; i < asciiCharArray.Length; i++)
                    {
                        // Each char is cast to one byte, keeping only its low eight bits, so
                        // characters above U+00FF do not survive. U+20AC, for example, is written
                        // as 0xAC.
                        memory.WriteByte((byte)asciiCharArray[i]);
                    }
                    break;

                case SecsItem.ItemType.List:  // list = 0 item


                    SecsItem[] childList = sitem.GetChildList();
                    // The length field carries the number of children, not their byte size, which
                    // is how FromMemoryStreamToSecsItem and FromMemoryStreamToSml read lists back.
                    addItemHeader(memory, SecsItem.ItemType.List, childList.Length, 1);  // list = 0 item
                    foreach (SecsItem child in childList)
                    {
                        // Each child is encoded recursively into its own array and appended after
                        // the header in list order.
                        byte[] listByte = convertSecsItemToByte(child);
                        memory.Write(listByte, 0, listByte.Length);
                    }
                    break;
            }
            // ToArray copies out only the bytes written, not the stream's spare capacity.
            return memory.ToArray();
        }
        #endregion

        #region Helper - IsInteger
        /// <summary>
        /// IsInteger check whethe it is an integer or not
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        private static bool IsInteger(string s)
        {
            int dummy;

            // Uses the current culture with integer style, so only optional whitespace, a sign and
            // digits are accepted.
            return Int32.TryParse(s, out dummy);
        }
        #endregion

        #region Helper - IsNumber
        /// <summary>
        /// IsNumber 
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        private static bool IsNumber(string s)
        {
            // A string counts as a number if either parse accepts it, so "2.5", "1e3" and "-7" all
            // pass. The array helpers test only the first value with this and still parse every
            // element with their own type, which can throw on such input.
            return IsDouble(s) || IsInteger(s);
        }
        #endregion

        #region Helper - IsDouble
        /// <summary>
        /// IsDouble
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        private static bool IsDouble(string s)
        {
            double dummy;
            // NumberStyles.Any allows a sign, decimal point, exponent, thousands separators,
            // parentheses, currency symbol and surrounding whitespace, all read under the
            // invariant culture.
            const NumberStyles style = NumberStyles.Any;

            return double.TryParse(s, style, CultureInfo.InvariantCulture, out dummy);
        }
        #endregion

        #region Helper - getting value from SML
        /// <summary>
        /// Method to get the Byte Value from the given string 
        /// </summary>
        /// <param name="s">source string</param>
        /// <returns></returns>
        private static byte[] getByteArrayFromString(string s)
        {
            string[] strArray;
            byte[] byteArray;

            // The lowercased copy is used only to find and split the values; the type word in
            // front is skipped, not checked.
            string str = s.ToLower();
            char splitChar = getSplitChar(s);

            // Everything after the first space is split into values, so "U1 1 2 3" gives "1", "2"
            // and "3". With no space IndexOf returns -1 and the whole string, type word included,
            // is split. "U1" then gives "u1", which fails the number test below and yields an
            // empty array.
            strArray = str.Substring(str.IndexOf(' ') + 1).Split(splitChar);

            if (strArray.Length == 0)
            {
                return new byte[0];
            }
            // Only the first value is tested. Later ones go straight to byte.Parse, which throws
            // FormatException or OverflowException on input such as "300" or "x". A first value of
            // "1.5" passes IsNumber and then throws in the parse loop.
            if (!(IsNumber(strArray[0])))
            {
                return new byte[0];
            }
            byteArray = new byte[strArray.Length];
            for (int i = 0; i < strArray.Length; i++)
            {
                // byte.Parse uses the current culture. An empty element, for example from two
                // commas in a row, throws FormatException.
                byteArray[i] = byte.Parse(strArray[i]);
            }
            return byteArray;
        }
        #endregion

        #region Helper - getting value from SML
        /// <summary>
        /// Method to get the SByte value from the string
        /// </summary>
        /// <param name="s">source string</param>
        /// <returns></returns>
        private static sbyte[] getSByteArrayFromString(string s)
        {
            string[] strArray;
            sbyte[] sbyteArray;

            string str = s.ToLower();
            char splitChar = getSplitChar(s);

            strArray = str.Substring(str.IndexOf(' ') + 1).Split(splitChar);

            if (strArray.Length == 0)
            {
                return new sbyte[0];
            }
            if (!(IsNumber(strArray[0])))
            {
                return new sbyte[0];
            }
            sbyteArray = new sbyte[strArray.Length];
            for (int i = 0; i < strArray.Length; i++)
            {
                // Values outside -128 to 127 throw OverflowException rather than wrapping.
                sbyteArray[i] = SByte.Parse(strArray[i]);
            }
            return sbyteArray;
        }
        #endregion

        #region Helper - getting value from the SML
        /// <summary>
        /// Method to  get the Int32 value from the given string
        /// </summary>
        /// <param name="s">source string</param>
        /// <returns></returns>
        private static Int32[] getIntegerArrayFromString(string s)
        {
            string[] strArray;
            Int32[] intArray;

            string str = s.ToLower();
            char splitChar = getSplitChar(s);

            strArray = str.Substring(str.IndexOf(' ') + 1).Split(splitChar);

            if (strArray.Length == 0)
            {
                return new Int32[0];
            }
            if (!(IsNumber(strArray[0])))
            {
                return new Int32[0];
            }
            intArray = new Int32[strArray.Length];
            for (int i = 0; i < strArray.Length; i++)
            {
                // Int32.Parse throws OverflowException for values outside the Int32 range and
                // FormatException for decimals such as "2.5".
                intArray[i] = Int32.Parse(strArray[i]);
            }
            return intArray;
        }
        #endregion

        #region Helper - getting value from SML
        /// <summary>
        /// Get the Short Array from string
        /// </summary>
        /// <param name="s">source string</param>
        /// <returns></returns>
        private static Int16[] getShortArrayFromString(string s)
        {
            string[] strArray;
            Int16[] shortArray;
            string str = s.ToLower();
            char splitChar = getSplitChar(s);
            strArray = str.Substring(str.IndexOf(' ') + 1).Split(splitChar);

            if (strArray.Length == 0)
            {
                return new Int16[0];
            }
            if (!(IsNumber(strArray[0])))
            {
                return new Int16[0];
            }
            shortArray = new Int16[strArray.Length];
            for (int i = 0; i < strArray.Length; i++)
            {
                // Each value is parsed as Int32 and then cast, so out-of-range values wrap in an
                // unchecked context: 40000 becomes -25536. Values beyond the Int32 range still
                // throw.
                shortArray[i] = (short)Int32.Parse(strArray[i]);
            }
            return shortArray;
        }
        #endregion

        #region Helper - getting value from SML
        /// <summary>
        /// Method to get the UInt32 from the string
        /// </summary>
        /// <param name="s">source string</param>
        /// <returns></returns>
        private static UInt32[] getUIntegerArrayFromString(string s)
        {
            string[] strArray;
            UInt32[] intArray;

            string str = s.ToLower();
            char splitChar = getSplitChar(s);

            strArray = str.Substring(str.IndexOf(' ') + 1).Split(splitChar);

            if (strArray.Length == 0)
            {
                return new UInt32[0];
            }
            if (!(IsNumber(strArray[0])))
            {
                return new UInt32[0];
            }
            intArray = new UInt32[strArray.Length];
            for (int i = 0; i < strArray.Length; i++)
            {
                // Negative values throw OverflowException from UInt32.Parse.
                intArray[i] = UInt32.Parse(strArray[i]);
            }
            return intArray;
        }
        #endregion

        #region Helper - getting value from SML
        /// <summary>
        /// Method to get the Long(Int64) array from the given string
        /// </summary>
        /// <param name="s">source string</param>
        /// <returns></returns>
        private static Int64[] getLongArrayFromString(string s)
        {
            string[] strArray;
            Int64[] longArray;

            string str = s.ToLower();
            char splitChar = getSplitChar(s);
            strArray = str.Substring(str.IndexOf(' ') + 1).Split(splitChar);

            if (strArray.Length == 0)
            {
                return new Int64[0];
            }
            if (!(IsNumber(strArray[0])))
            {
                return new Int64[0];
            }
            longArray = new Int64[strArray.Length];
            for (int i = 0; i < strArray.Length; i++)
            {
                // Int64.Parse accepts the full signed 64-bit range, including values too large for
                // I4.
                longArray[i] = Int64.Parse(strArray[i]);
            }
            return longArray;
        }
        #endregion

        #region Helper - getting value from SML
        /// <summary>
        /// Method to get the ULong array from the given string
        /// </summary>
        /// <param name="s">source string</param>
        /// <returns></returns>
        private static UInt64[] getULongArrayFromString(string s)
        {
            string[] strArray;
            UInt64[] longArray;

            string str = s.ToLower();
            char splitChar = getSplitChar(s);
            strArray = str.Substring(str.IndexOf(' ') + 1).Split(splitChar);

            if (strArray.Length == 0)
            {
                return new UInt64[0];
            }
            if (!(IsNumber(strArray[0])))
            {
                return new UInt64[0];
            }
            longArray = new UInt64[strArray.Length];
            for (int i = 0; i < strArray.Length; i++)
            {
                // Values up to 18446744073709551615 are accepted; a leading minus sign throws
                // OverflowException.
                longArray[i] = UInt64.Parse(strArray[i]);
            }
            return longArray;
        }
        #endregion

        #region Helper - getting value from SML

        /// <summary>
        /// Get the UShort (UInt16) array from the given string
        /// </summary>
        /// <param name="s">source string</param>
        /// <returns></returns>
        private static UInt16[] getUShortArrayFromString(string s)
        {
            string[] strArray;
            UInt16[] shortArray;

            string str = s.ToLower();
            char splitChar = getSplitChar(s);
            strArray = str.Substring(str.IndexOf(' ') + 1).Split(splitChar);

            if (strArray.Length == 0)
            {
                return new UInt16[0];
            }
            if (!(IsNumber(strArray[0])))
            {
                return new UInt16[0];
            }
            shortArray = new UInt16[strArray.Length];

            for (int i = 0; i < strArray.Length; i++)
            {
                // Parsed as UInt32 and then cast, so 70000 wraps to 4464 in an unchecked context,
                // while negative numbers throw from UInt32.Parse.
                shortArray[i] = (UInt16)UInt32.Parse(strArray[i]);
            }
            return shortArray;
        }
        #endregion

        #region Helper - getting value from SML
        /// <summary>
        /// Method to get the Float array from the given string
        /// </summary>
        /// <param name="s">source string</param>
        /// <returns></returns>
        private static float[] getFloatArrayFromString(string s)
        {
            string[] strArray;
            float[] floatArray;

            string str = s.ToLower();
            char splitChar = getSplitChar(s);
            strArray = str.Substring(str.IndexOf(' ') + 1).Split(splitChar);

            if (strArray.Length == 0)
            {
                return new float[0];
            }
            if (!(IsNumber(strArray[0])))
            {
                return new float[0];
            }
            floatArray = new float[strArray.Length];
            for (int i = 0; i < strArray.Length; i++)
            {
                // Each value is parsed as a double under the invariant culture and then narrowed.
                // "0.1" becomes the nearest float, and values beyond the float range become
                // infinity.
                floatArray[i] = (float)double.Parse(strArray[i], NumberStyles.Any, CultureInfo.InvariantCulture);
            }
            return floatArray;
        }
        #endregion

        #region Helper - getting value from SML
        /// <summary>
        /// Method to get the Double array from the input string
        /// </summary>
        /// <param name="s">source string</param>
        /// <returns></returns>
        private static double[] getDoubleArrayFromString(string s)
        {
            string[] strArray;
            double[] doubleArray;

            string str = s.ToLower();
            char splitChar = getSplitChar(s);
            strArray = str.Substring(str.IndexOf(' ') + 1).Split(splitChar);

            if (strArray.Length == 0)
            {
                return new double[0];
            }
            if (!(IsNumber(strArray[0])))
            {
                return new double[0];
            }
            doubleArray = new double[strArray.Length];
            for (int i = 0; i < strArray.Length; i++)
            {
                // The invariant culture makes '.' the decimal mark whatever the machine's locale
                // is, matching how FromMemoryStreamToSml prints floats.
                doubleArray[i] = double.Parse(strArray[i], NumberStyles.Any, CultureInfo.InvariantCulture);
            }
            return doubleArray;
        }
        #endregion

        #region Helper - getSplitChar
        /// <summary>
        /// Method to get the char include in the entire string (, or space)
        /// </summary>
        /// <param name="s">source string</param>
        /// <returns></returns>
        private static char getSplitChar(string s)
        {
            char splitChar = ',';

            // A single comma anywhere in the text switches the whole value list to comma
            // splitting. "U1 1,2 3" then gives "1" and "2 3", and "2 3" fails to parse later.
            if (s.IndexOf(splitChar) == -1)
            {
                splitChar = ' ';
            }
            return splitChar;
        }
        #endregion

        #region Helper - getting value from SML
        /// <summary>
        /// Method to get the Bool array from the given string
        /// </summary>
        /// <param name="s">source string</param>
        /// <returns></returns>
        private static bool[] getBooleanArrayFromString(string s)
        {
            string[] strArray;
            bool[] boolArray;

            string str = s.ToLower();

            // split based on ',' or ' '
            char splitChar = getSplitChar(s);
            strArray = str.Substring(str.IndexOf(' ') + 1).Split(splitChar);

            if (strArray.Length == 0)
            {
                return new bool[0];
            }
            // When the text has no space, the whole lowercased string is split, and a lone type
            // word such as "Boolean" is caught here and yields an empty array. A lone "bool" is
            // not caught and throws FormatException from bool.Parse.
            if (strArray[0].ToUpper().StartsWith("BOOLEAN"))
            {
                return new bool[0];
            }
            boolArray = new bool[strArray.Length];
            for (int i = 0; i < strArray.Length; i++)
            {
                // "t" and "f" are accepted as shorthands. Anything else goes to bool.Parse, which
                // accepts "true" and "false" and throws FormatException otherwise, so "1" and "0"
                // are rejected.
                if (strArray[i].CompareTo("t") == 0)
                {
                    boolArray[i] = true;
                }
                else if (strArray[i].CompareTo("f") == 0)
                {
                    boolArray[i] = false;
                }
                else
                {
                    boolArray[i] = bool.Parse(strArray[i]);
                }
            }

            return boolArray;
        }
        #endregion

        #region SML Parser
        /// <summary>
        /// Parses one non-list fragment, such as "U1 count 5" or "A 'text'", into sitem. It sets
        /// the Name if one is present, picks the type from the first one or two characters of the
        /// type word, and fills the matching array through the value helpers. Unknown type words
        /// and empty fragments call SetError instead of throwing.
        /// </summary>
        private static void processNamedTokenToSecsItem(string fragment, SecsItem sitem)
        {
            var i = 0;
            string[] tokens = null;

            // Splitting with RemoveEmptyEntries collapses runs of spaces. itemText is therefore
            // rebuilt below with single spaces, which the value helpers rely on, since a double
            // space would leave an empty element that fails to parse.
            tokens = fragment.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            if (tokens.Length == 0)
            {
                sitem.SetError();
                return;
            }

            string itemText = "";

            itemText = tokens[0];

            if (tokens.Length > 1)
            {
                bool first = true;
                if (tokens[1].StartsWith("["))
                {
                    try
                    {
                        // Sets LengthByteSize from the single character at index 2 of the token.
                        // If that character is not a digit, or the token has fewer than three
                        // characters, the empty catch leaves LengthByteSize as it was.
                        sitem.LengthByteSize = Int32.Parse(tokens[1].Substring(2, 1));  // setting the length byte size
                    }
                    catch (Exception e)
                    { }
                }
                // Tokens 1 and 2 may each be a name or a value. A token that looks like a quoted
                // string, a number, or true/false counts as a value. The first token that is none
                // of these becomes the Name and is left out of itemText, so "U1 count 5" gives Name
                // "count" and value text "U1 5".
                for (i = 1; i < tokens.Length; i++)
                {
                    // Positions 1 and 2 are the only ones that may hold a name; tokens from index
                    // 3 on are always appended as values.
                    if (i == 1)
                    {
                        if (tokens[1].StartsWith("["))                  // length byte size already set
                        {
                            continue;
                        }
                        else if (tokens[1].StartsWith("'") || tokens[1].StartsWith("\""))
                        {
                            itemText = itemText + " " + tokens[1];
                            first = false;
                        }
                        else if (IsNumber(tokens[1]))
                        {
                            itemText = itemText + " " + tokens[1];
                            first = false;
                        }
                        else if (tokens[1].ToUpper().StartsWith("TRUE") ||
                            tokens[1].ToUpper().StartsWith("FALSE"))
                        {
                            itemText = itemText + " " + tokens[1];
                            first = false;
                        }
                        else if (first)
                        {
                            sitem.Name = tokens[1];
                            first = false;
                        }
                        else
                        {
                            itemText = itemText + " " + tokens[2];
                        }
                        continue;
                    }
                    if (i == 2)
                    {
                        // At this position first is still true only when token 1 was a '[' marker,
                        // so a non-value token 2 becomes the name then. After a name or a value in
                        // position 1, a non-value token 2 is appended to the value text.
                        if (tokens[2].StartsWith("'") || tokens[2].StartsWith("\""))
                        {
                            itemText = itemText + " " + tokens[2];
                            first = false;
                        }
                        else if (IsNumber(tokens[2]))
                        {
                            itemText = itemText + " " + tokens[2];
                            first = false;
                        }
                        else if (tokens[2].ToUpper().StartsWith("TRUE") ||
                            tokens[2].ToUpper().StartsWith("FALSE"))
                        {
                            itemText = itemText + " " + tokens[2];
                            first = false;
                        }
                        else if (first)
                        {
                            sitem.Name = tokens[2];
                            first = false;
                        }
                        else
                        {
                            itemText = itemText + " " + tokens[2];
                        }
                        continue;
                    }
                    itemText = itemText + " " + tokens[i];
                }

            }

            // Dispatch uses the first character, in either case, and for numeric types the second.
            // A one-character type word such as "U" has no itemText[1] and throws
            // IndexOutOfRangeException, and a digit other than 1, 2, 4 or 8 calls SetError.
            if (itemText.StartsWith("U") || itemText.StartsWith("u"))
            {
                if (itemText[1] == '1')
                {
                    sitem.U1 = getByteArrayFromString(itemText);
                }
                else if (itemText[1] == '2')
                {
                    sitem.U2 = getUShortArrayFromString(itemText);
                }
                else if (itemText[1] == '4')
                {
                    sitem.U4 = getUIntegerArrayFromString(itemText);
                }
                else if (itemText[1] == '8')
                {
                    sitem.U8 = getULongArrayFromString(itemText);
                }
                else
                {
                    sitem.SetError();
                }
            }
            else if (itemText.StartsWith("I") || itemText.StartsWith("i"))
            {
                if (itemText[1] == '1')
                {
                    sitem.I1 = getSByteArrayFromString(itemText);
                }
                else if (itemText[1] == '2')
                {
                    sitem.I2 = getShortArrayFromString(itemText);
                }
                else if (itemText[1] == '4')
                {
                    sitem.I4 = getIntegerArrayFromString(itemText);
                }
                else if (itemText[1] == '8')
                {
                    sitem.I8 = getLongArrayFromString(itemText);
                }
                else
                {
                    sitem.SetError();
                }
            }
            else if (itemText.StartsWith("F") || itemText.StartsWith("f"))
            {
                if (itemText[1] == '4')
                {
                    sitem.F4 = getFloatArrayFromString(itemText);
                }
                else if (itemText[1] == '8')
                {
                    sitem.F8 = getDoubleArrayFromString(itemText);
                }
                else
                {
                    sitem.SetError();
                }
            }
            else if (itemText.StartsWith("B") || itemText.StartsWith("b"))
            {
                string lowerText = itemText.ToLower();
                // "Boolean" and "bool" both start with "bool". Any other word beginning with B,
                // such as "B" or "Binary", is parsed as binary byte values.
                if (lowerText.StartsWith("bool"))
                {
                    sitem.Bool = getBooleanArrayFromString(itemText);
                }
                else if (lowerText.StartsWith("binary") || lowerText.StartsWith("b"))
                {
                    sitem.Binary = getByteArrayFromString(itemText);
                }
                else
                {
                    sitem.SetError();
                }
            }
            else if (itemText.StartsWith("A") || itemText.StartsWith("a"))
            {
                char splitChar = '"';
                // The text is taken from the original fragment rather than itemText, so runs of
                // spaces inside the quotes survive the token split. A leading name such as "A
                // label 'text'" has already been stored by the loop above.
                itemText = fragment;
                // Double quotes are used when the fragment contains any, otherwise single quotes.
                // The value is everything between the first and last such quote, so "A 'it's'"
                // keeps its inner quote and gives "it's".
                if (itemText.IndexOf(splitChar) < 0)
                {
                    splitChar = '\'';
                }

                var start = itemText.IndexOf(splitChar) + 1;
                var end = itemText.LastIndexOf(splitChar);
                // With no quote at all, start is 0 and end is -1, which gives an empty string.
                // With only one quote, end is start - 1, and the rest of the fragment after that
                // quote is taken: "A 'abc" gives "abc".
                if (end < 0)
                {
                    sitem.ASCII = "";
                }
                else
                {
                    if (end >= start)
                    {
                        sitem.ASCII = itemText.Substring(start, end - start);
                    }
                    else
                    {
                        sitem.ASCII = itemText.Substring(start);
                    }
                }
            }
            else if (itemText.StartsWith("V") || itemText.StartsWith("v"))
            {
                // A V fragment only sets the name from its second word and stores no value.
                string[] tok = itemText.Split(new char[] { ' ' });
                if (tok.Length > 1)
                {
                    sitem.Name = tok[1];
                }
            }
            else
            {
                // Any other leading letter calls SetError. That includes 'J', which
                // FromMemoryStreamToSml writes for JIS8 items, so JIS8 text does not parse back
                // into an item.
                sitem.SetError();
            }
        }

        /// <summary>
        /// Process a token of SML into a SecsItem
        /// </summary>
        /// <param name="s"></param>
        /// <param name="sitem"></param>
        private static void processValueTokenToSecsItem(string s, SecsItem sitem)
        {
            // Uses the same type dispatch as processNamedTokenToSecsItem but passes the whole
            // token to the value helpers with no name handling. A name before the values, as in
            // "U1 count 5", fails the first-value test and gives an empty array.
            if (s.StartsWith("U") || s.StartsWith("u"))
            {
                if (s[1] == '1')
                {
                    sitem.U1 = getByteArrayFromString(s);
                }
                else if (s[1] == '2')
                {
                    sitem.U2 = getUShortArrayFromString(s);
                }
                else if (s[1] == '4')
                {
                    sitem.U4 = getUIntegerArrayFromString(s);
                }
                else if (s[1] == '8')
                {
                    sitem.U8 = getULongArrayFromString(s);
                }
                else
                {
                    sitem.SetError();
                }
            }
            else if (s.StartsWith("I") || s.StartsWith("i"))
            {
                if (s[1] == '1')
                {
                    sitem.I1 = getSByteArrayFromString(s);
                }
                else if (s[1] == '2')
                {
                    sitem.I2 = getShortArrayFromString(s);
                }
                else if (s[1] == '4')
                {
                    sitem.I4 = getIntegerArrayFromString(s);
                }
                else if (s[1] == '8')
                {
                    sitem.I8 = getLongArrayFromString(s);
                }
                else
                {
                    sitem.SetError();
                }
            }
            else if (s.StartsWith("F") || s.StartsWith("f"))
            {
                if (s[1] == '4')
                {
                    sitem.F4 = getFloatArrayFromString(s);
                }
                else if (s[1] == '8')
                {
                    sitem.F8 = getDoubleArrayFromString(s);
                }
                else
                {
                    sitem.SetError();
                }
            }
            else if (s.StartsWith("B") || s.StartsWith("b"))
            {
                string lowerText = s.ToLower();
                // Binary here needs the exact prefix "binary" or "b ", and boolean is found by
                // "bool" anywhere in the text. A word such as "bx" matches neither and calls
                // SetError.
                if (lowerText.StartsWith("binary") || lowerText.StartsWith("b "))
                {
                    sitem.Binary = getByteArrayFromString(s);
                }
                else if (lowerText.Contains("boolean") || lowerText.Contains("bool"))
                {
                    sitem.Bool = getBooleanArrayFromString(s);
                }
                else
                {
                    sitem.SetError();
                }
            }
            else if (s.StartsWith("A") || s.StartsWith("a"))
            {
                char splitChar = '"';
                if (s.IndexOf(splitChar) < 0)
                {
                    splitChar = '\'';
                }
                int start = s.IndexOf(splitChar) + 1;
                int end = s.LastIndexOf(splitChar);
                // Text with no quote at all is an error here. With a single quote, end - start is
                // -1 and Substring throws ArgumentOutOfRangeException.
                if (end < 0)
                {
                    sitem.SetError();
                }
                else
                {
                    sitem.ASCII = s.Substring(start, end - start);
                }
            }
            else if (s.StartsWith("V") || s.StartsWith("v"))
            {
                // As in the named parser, the second space-separated word becomes the name, and
                // nothing else in the token is used.
                string[] tok = s.Split(new char[] { ' ' });
                if (tok.Length > 1)
                {
                    sitem.Name = tok[1];
                }
            }
            else
            {
                sitem.SetError();
            }
        }

        /// <summary>
        /// printStack print the items in the stack
        /// </summary>
        /// <param name="stack">SecsItem stack</param>
        /// <returns></returns>
        private static string printStack(Stack<SecsItem> stack)
        {
            // Stack.ToArray lists the items from the top of the stack down, and each is rendered
            // with SecsItem.ToString and followed by a comma, the last one included.
            SecsItem[] stackArray = stack.ToArray();
            string s = "";
            for (int i = 0; i < stackArray.Length; i++)
            {
                s = s + stackArray[i].ToString() + ",";
            }
            return s;
        }

        /// <summary>
        /// Joins the strings with a comma after each one, the last included, so {"a","b"} gives
        /// "a,b," and an empty array gives "".
        /// </summary>
        private static string printArray(string[] slist)
        {
            string s = "";
            for (int i = 0; i < slist.Length; i++)
            {
                s = s + slist[i] + ",";
            }
            return s;
        }

        /// <summary>
        /// Builds the item tree under sitem from the bracket fragments, with parentStack holding
        /// the open items and currentSecsItem always set to the top of it. Every list or scalar
        /// fragment pushes one item and every blank fragment pops one, so the count and place of
        /// the blanks decide the nesting. Fragments are changed in place while walking, and the
        /// method returns 0 in every case.
        /// </summary>
        private static int processTokenSmlToSecsItem(string[] fragments, SecsItem sitem)
        {
            var i = 0;
            var depth = 0;

            Stack<SecsItem> parentStack = new Stack<SecsItem>();

            parentStack.Clear();
            parentStack.Push(sitem);

            SecsItem currentSecsItem = sitem;

            while (i < fragments.Length)
            {
                // Leading whitespace, including line breaks from multi-line SML, is stripped so
                // that a fragment that holds only layout between two brackets counts as blank.
                fragments[i] = fragments[i].TrimStart(" \t\r\n".ToCharArray());

                if (fragments[i].Length == 0)
                {
                    // A blank fragment closes the item on top of the stack. If an extra blank pops
                    // the root itself, or the stack is already empty, Peek throws
                    // InvalidOperationException, so unbalanced closing brackets fail here.
                    if (parentStack.Count != 0)
                    {
                        parentStack.Pop();
                    }
                    currentSecsItem = parentStack.Peek();
                    i++;
                    continue;
                }

                // Trailing whitespace is removed only after the blank test, so the list and scalar
                // branches below see text with no surrounding whitespace.
                fragments[i] = fragments[i].TrimEnd(" \t\r\n".ToCharArray());

                // Only an uppercase 'L' starts a list. Every other fragment is parsed as a scalar
                // by processNamedTokenToSecsItem.
                if (fragments[i].StartsWith("L"))
                {
                    SecsItem childItem = new SecsItem();
                    childItem.SetTypeToList();
                    // The fragment is split into at most three parts. "L name * note" gives the
                    // name "name" and, through the "* " prefix, the comment "note". "L * note"
                    // leaves the name unset and takes "note" as the comment.
                    string[] listSplit = fragments[i].Split(new char[] { ' ' }, 3);
                    if (listSplit.Length > 1 && listSplit[1] != "*")
                    {
                        childItem.Name = listSplit[1];
                    }
                    if (listSplit.Length > 2 && listSplit[1] == "*")
                    {
                        childItem.Comment = listSplit[2];
                    }
                    else if (listSplit.Length > 2 && listSplit[2].StartsWith("* "))
                    {
                        childItem.Comment = listSplit[2].Substring(2);
                    }
                    parentStack.Push(childItem);
                    // The list is attached to the item that was current before the push, then
                    // becomes the parent for the fragments that follow until a blank closes it.
                    currentSecsItem.Add(childItem);
                    currentSecsItem = childItem;
                    depth++;
                }
                else
                {
                    SecsItem childItem = new SecsItem();
                    // Scalars are pushed as well even though they never get children, so that the
                    // blank fragment after them has an entry to pop.
                    parentStack.Push(childItem);
                    processNamedTokenToSecsItem(fragments[i].TrimEnd(" ".ToCharArray()), childItem);
                    currentSecsItem.Add(childItem);
                    currentSecsItem = childItem;

                    if (i + 1 < fragments.Length)
                    {
                        string nextFragment = fragments[i + 1].Trim(" \t\r\n".ToCharArray());
                        // Text after a scalar's closing bracket, such as "* note" in "<U1 5> *
                        // note", arrives as the next fragment. It becomes the comment, and the
                        // fragment is set to "" so that it still closes the scalar in place of the
                        // blank fragment it displaced.
                        if (nextFragment.StartsWith("* "))
                        {
                            currentSecsItem.Comment = nextFragment.Substring(2);
                            fragments[i + 1] = "";
                        }
                    }
                }
                i++;
            }
            return 0;
        }
        #endregion

        #region SML token to Byte

        /// <summary>
        /// Process a token of SML to Byte
        /// </summary>
        /// <param name="s">input token</param>
        /// <param name="byteArrayStream">output a memory stream</param>
        private static void processTokenSmlToByte(string s, MemoryStream byteArrayStream)
        {
            // Encodes one scalar token straight to bytes with the same value helpers and
            // addItemHeader as the SecsItem path, without building a SecsItem. A name in the token
            // is not stripped. Unknown type letters or digits write nothing and leave the stream
            // unchanged.
            if (s.StartsWith("U") || s.StartsWith("u"))
            {
                if (s[1] == '1')
                {
                    byte[] byteArray = getByteArrayFromString(s);
                    // The header is written before the data and uses the parsed element count, so
                    // an empty value list still produces a header with a zero length.
                    addItemHeader(byteArrayStream, SecsItem.ItemType.U1, byteArray.Length, 1);

                    for (int i = 0; i < byteArray.Length; i++)
                    {
                        byteArrayStream.WriteByte(byteArray[i]);
                    }

                }
                else if (s[1] == '2')
                {
                    ushort[] ushortArray = getUShortArrayFromString(s);
                    addItemHeader(byteArrayStream, SecsItem.ItemType.U2, ushortArray.Length, 2);
                    for (int i = 0; i < ushortArray.Length; i++)
                    {
                        // Each value is reversed after GetBytes so that its most significant byte
                        // comes first on a little-endian host, as in convertSecsItemToByte.
                        byte[] varArray = BitConverter.GetBytes(ushortArray[i]);
                        Array.Reverse(varArray);
                        byteArrayStream.Write(varArray, 0, varArray.Length);
                    }
                }
                else if (s[1] == '4')
                {
                    UInt32[] uintArray = getUIntegerArrayFromString(s);
                    addItemHeader(byteArrayStream, SecsItem.ItemType.U4, uintArray.Length, 4);
                    for (int i = 0; i < uintArray.Length; i++)
                    {
                        byte[] varArray = BitConverter.GetBytes(uintArray[i]);
                        Array.Reverse(varArray);
                        byteArrayStream.Write(varArray, 0, varArray.Length);
                    }
                }
                else if (s[1] == '8')
                {
                    UInt64[] uint64Array = getULongArrayFromString(s);
                    addItemHeader(byteArrayStream, SecsItem.ItemType.U8, uint64Array.Length, 8);
                    for (int i = 0; i < uint64Array.Length; i++)
                    {
                        byte[] varArray = BitConverter.GetBytes(uint64Array[i]);
                        Array.Reverse(varArray);
                        byteArrayStream.Write(varArray, 0, varArray.Length);
                    }
                }
                else
                {
                }
            }
            else if (s.StartsWith("I") || s.StartsWith("i"))
            {
                if (s[1] == '1')
                {
                    sbyte[] sbyteArray = getSByteArrayFromString(s);
                    addItemHeader(byteArrayStream, SecsItem.ItemType.I1, sbyteArray.Length, 1);

                    for (int i = 0; i < sbyteArray.Length; i++)
                    {
                        byteArrayStream.WriteByte((byte)sbyteArray[i]);
                    }
                }
                else if (s[1] == '2')
                {
                    Int16[] shortArray = getShortArrayFromString(s);
                    addItemHeader(byteArrayStream, SecsItem.ItemType.I2, shortArray.Length, 2);
                    for (int i = 0; i < shortArray.Length; i++)
                    {
                        byte[] varArray = BitConverter.GetBytes(shortArray[i]);
                        Array.Reverse(varArray);
                        byteArrayStream.Write(varArray, 0, varArray.Length);
                    }
                }
                else if (s[1] == '4')
                {
                    Int32[] intArray = getIntegerArrayFromString(s);
                    addItemHeader(byteArrayStream, SecsItem.ItemType.I4, intArray.Length, 4);
                    for (int i = 0; i < intArray.Length; i++)
                    {
                        byte[] varArray = BitConverter.GetBytes(intArray[i]);
                        Array.Reverse(varArray);
                        byteArrayStream.Write(varArray, 0, varArray.Length);
                    }
                }
                else if (s[1] == '8')
                {
                    Int64[] int64Array = getLongArrayFromString(s);
                    addItemHeader(byteArrayStream, SecsItem.ItemType.I8, int64Array.Length, 8);
                    for (int i = 0; i < int64Array.Length; i++)
                    {
                        byte[] varArray = BitConverter.GetBytes(int64Array[i]);
                        Array.Reverse(varArray);
                        byteArrayStream.Write(varArray, 0, varArray.Length);
                    }
                }
                else
                {
                }
            }
            else if (s.StartsWith("F") || s.StartsWith("f"))
            {
                if (s[1] == '4')
                {
                    float[] floatArray = getFloatArrayFromString(s);
                    addItemHeader(byteArrayStream, SecsItem.ItemType.F4, floatArray.Length, 4);
                    for (int i = 0; i < floatArray.Length; i++)
                    {
                        byte[] varArray = BitConverter.GetBytes(floatArray[i]);
                        Array.Reverse(varArray);
                        byteArrayStream.Write(varArray, 0, varArray.Length);
                    }
                }
                else if (s[1] == '8')
                {
                    double[] doubleArray = getDoubleArrayFromString(s);
                    addItemHeader(byteArrayStream, SecsItem.ItemType.F8, doubleArray.Length, 8);
                    for (int i = 0; i < doubleArray.Length; i++)
                    {
                        byte[] varArray = BitConverter.GetBytes(doubleArray[i]);
                        Array.Reverse(varArray);
                        byteArrayStream.Write(varArray, 0, varArray.Length);
                    }
                }
                else
                {
                }
            }
            else if (s.StartsWith("B") || s.StartsWith("b"))
            {
                string lowerText = s.ToLower();
                // Binary needs "binary" or "b " at the start, and its bytes are written as one
                // block after the header.
                if (lowerText.StartsWith("binary") || lowerText.StartsWith("b "))
                {
                    byte[] byteArray = getByteArrayFromString(s);
                    addItemHeader(byteArrayStream, SecsItem.ItemType.Binary, byteArray.Length, 1);
                    byteArrayStream.Write(byteArray, 0, byteArray.Length);
                }
                else if (lowerText.Contains("boolean") || lowerText.Contains("bool"))
                {
                    bool[] boolArray = getBooleanArrayFromString(s);
                    addItemHeader(byteArrayStream, SecsItem.ItemType.Boolean, boolArray.Length, 1);
                    for (int i = 0; i < boolArray.Length; i++)
                    {
                        // Booleans take one byte each, 1 for true and 0 for false.
                        byte boolData = boolArray[i] == true ? (byte)1 : (byte)0;
                        byteArrayStream.WriteByte(boolData);
                    }
                }
                else
                {
                }
            }
            else if (s.StartsWith("A") || s.StartsWith("a"))
            {
                char splitChar = '"';
                if (s.IndexOf(splitChar) < 0)
                {
                    splitChar = '\'';
                }
                int start = s.IndexOf(splitChar) + 1;
                int end = s.LastIndexOf(splitChar);
                // Text with no quote at all writes no item, not even a header.
                if (end < 0)
                {
                }
                else
                {
                    string str = s.Substring(start, end - start);
                    addItemHeader(byteArrayStream, SecsItem.ItemType.Ascii, str.Length, 1);
                    char[] strCharArray = str.ToCharArray();
                    for (int i = 0; i < str.Length; i++)
                    {
                        // Chars are cast to bytes, so only the low eight bits of each are kept.
                        byteArrayStream.WriteByte((byte)strCharArray[i]);
                    }
                }
            }
            else
            {
            }
        }

        #endregion

        #region Read the binary data from a MemoryStream

        /// <summary>
        /// Read a char data from a MemoryStream
        /// </summary>
        /// <param name="memoryStream">input memory stream</param>
        /// <returns>a read char (1 byte)</returns>
        private static char readChar(MemoryStream memoryStream)
        {
            byte[] buf = new byte[1];
            // A read past the end would leave buf[0] at zero; the callers' length check keeps
            // ASCII reads within the stream.
            memoryStream.Read(buf, 0, 1);
            return (char)buf[0];
        }
        /// <summary>
        /// Read a boolean data from a MemoryStream
        /// </summary>
        /// <param name="memoryStream">input memory stream</param>
        /// <returns>a read bool (1 byte)</returns>
        private static bool readBool(MemoryStream memoryStream)
        {
            bool bresult = true;
            byte[] buf = new byte[1];
            memoryStream.Read(buf, 0, 1);
            // Only a zero byte gives false; any other value, not just 1, gives true.
            if (buf[0] == 0)
            {
                bresult = false;
            }
            else
            {
                bresult = true;
            }
            return bresult;
        }
        /// <summary>
        /// Read a Int16 data from a MemoryStream
        /// </summary>
        /// <param name="memoryStream">input memory stream</param>
        /// <returns>a read Int16 (2 byte)</returns>
        private static Int16 readShort(MemoryStream memoryStream)
        {
            byte[] buf = new byte[2];
            memoryStream.Read(buf, 0, 2);
            // The wire order is most significant byte first, and reversing before BitConverter
            // undoes that on a little-endian host, so bytes 01 02 read as 258.
            Array.Reverse(buf);
            return BitConverter.ToInt16(buf, 0);
        }
        /// <summary>
        /// Read a UInt16 data from a MemoryStream
        /// </summary>
        /// <param name="memoryStream">input memory stream</param>
        /// <returns>a read UInt16 (2 byte)</returns>
        private static UInt16 readUShort(MemoryStream memoryStream)
        {
            byte[] buf = new byte[2];
            memoryStream.Read(buf, 0, 2);
            // Unsigned counterpart of readShort: bytes FF FF read as 65535 instead of -1.
            Array.Reverse(buf);
            return BitConverter.ToUInt16(buf, 0);
        }
        /// <summary>
        /// Read a Int32 data from a MemoryStream
        /// </summary>
        /// <param name="memoryStream">input memory stream</param>
        /// <returns>a read Int32 (4 byte)</returns>
        private static Int32 readInt(MemoryStream memoryStream)
        {
            byte[] buf = new byte[4];

            memoryStream.Read(buf, 0, 4);
            // Bytes 00 00 01 2C become 300 once reversed and read little-endian.
            Array.Reverse(buf);

            return BitConverter.ToInt32(buf, 0);
        }
        /// <summary>
        /// Read a UInt32 data from a MemoryStream
        /// </summary>
        /// <param name="memoryStream">input memory stream</param>
        /// <returns>a read UInt32 (4 byte)</returns>
        private static UInt32 readUInt(MemoryStream memoryStream)
        {
            byte[] buf = new byte[4];

            memoryStream.Read(buf, 0, 4);
            Array.Reverse(buf);

            return BitConverter.ToUInt32(buf, 0);
        }
        /// <summary>
        /// Read a sbyte data from a MemoryStream
        /// </summary>
        /// <param name="memoryStream">input memory stream</param>
        /// <returns>a read sbyte (1 byte)</returns>
        private static sbyte readSbyte(MemoryStream memoryStream)
        {
            byte[] buf = new byte[1];
            // ReadByte returns an int from 0 to 255, or -1 at the end, and the cast reinterprets
            // it, so 200 reads as -56.
            return (sbyte)memoryStream.ReadByte();
        }
        /// <summary>
        /// Read a long data from a MemoryStream
        /// </summary>
        /// <param name="memoryStream">input memory stream</param>
        /// <returns>a read long (8 byte)</returns>
        private static long readLong(MemoryStream memoryStream)
        {
            byte[] buf = new byte[8];

            memoryStream.Read(buf, 0, 8);
            // Eight bytes are read and reversed before conversion, the inverse of the I8 writer.
            Array.Reverse(buf);

            return BitConverter.ToInt64(buf, 0);
        }
        /// <summary>
        /// Read a ulong data from a MemoryStream
        /// </summary>
        /// <param name="memoryStream">input memory stream</param>
        /// <returns>a read ulong (8 byte)</returns>
        private static ulong readULong(MemoryStream memoryStream)
        {
            byte[] buf = new byte[8];

            memoryStream.Read(buf, 0, 8);
            Array.Reverse(buf);

            return BitConverter.ToUInt64(buf, 0);
        }
        /// <summary>
        /// Read a Float data from a MemoryStream
        /// </summary>
        /// <param name="memoryStream">input memory stream</param>
        /// <returns>a read float (4 byte)</returns>
        private static float readFloat(MemoryStream memoryStream)
        {
            byte[] buf = new byte[4];

            memoryStream.Read(buf, 0, 4);
            Array.Reverse(buf);

            // The four reversed bytes are taken as IEEE 754 single-precision bits, mirroring the
            // F4 writer.
            return BitConverter.ToSingle(buf, 0);
        }
        /// <summary>
        /// Read a 8 byte float data from a MemoryStream
        /// </summary>
        /// <param name="memoryStream">input memory stream</param>
        /// <returns>a read double (8 byte)</returns>
        private static double readFloat8(MemoryStream memoryStream)
        {
            byte[] buf = new byte[8];

            memoryStream.Read(buf, 0, 8);
            // Reads eight reversed bytes as an IEEE 754 double, the inverse of the F8 writer.
            Array.Reverse(buf);

            return BitConverter.ToDouble(buf, 0);
        }
        /// <summary>
        /// Read a double data from a MemoryStream
        /// </summary>
        /// <param name="memoryStream">input memory stream</param>
        /// <returns>a read double (8 byte)</returns>
        private static double readDouble(MemoryStream memoryStream)
        {
            // Does the same work as readFloat8.
            byte[] buf = new byte[8];

            memoryStream.Read(buf, 0, 8);
            Array.Reverse(buf);

            return BitConverter.ToDouble(buf, 0);
        }
        #endregion

        #region Get info from ByteStream
        /// <summary>
        /// Get the item type from a int
        /// </summary>
        /// <param name="formatByte">input a int</param>
        /// <returns>a item type</returns>
        private static SecsItem.ItemType getItemType(int formatByte)
        {
            // Masking with 0xFC keeps the upper six bits and the shift moves them down, so codes
            // run from 0 to 63. A code with no matching ItemType member still converts without
            // error, matches no case in either reader, and leaves that item's data bytes unread.
            return (SecsItem.ItemType)((formatByte & 0xFC) >> 2);
        }
        /// <summary>
        /// Get the length type size from a int
        /// </summary>
        /// <param name="formatByte">input a int</param>
        /// <returns>a length size</returns>
        private static int getLenSize(byte formatByte)
        {
            // The low two bits give a count of 0 to 3 length bytes.
            return formatByte & 0x03;
        }

        /// <summary>
        /// Get the length from a byteArrayStream
        /// </summary>
        /// <param name="byteArrayStream">input stream</param>
        /// <param name="lenSize">length size</param>
        /// <returns></returns>
        private static int getLenByte(MemoryStream byteArrayStream, int lenSize)
        {
            int length = 0;
            try
            {
                byte[] lengtharray = new byte[lenSize];
                // Zero length bytes means a length of zero, as for an empty item.
                if (lenSize == 0)
                {
                    return length;
                }

                // If fewer than lenSize bytes remain, Read fills what it can and the rest stay
                // zero, so the length is read as if padded with zero bytes on the right.
                byteArrayStream.Read(lengtharray, 0, lenSize);

                // Bytes are combined most significant first, so 01 2C becomes 0x012C, which is
                // 300. Three bytes give at most 16777215, so the result is never negative.
                length |= (lengtharray[0] & 0xff); //00 00 00 00

                for (int i = 1; i < lenSize; i++)
                {
                    length = length << 8;

                    length |= (lengtharray[i] & 0xff);
                }

            }
            catch (Exception ex)
            {
                // The exception is logged and the length gathered so far is returned instead of
                // rethrowing.
                logger.Error(ex);
            }
            return length;
        }

        /// <summary>
        /// Make sure an item length does not exceed the bytes left in the stream
        /// </summary>
        private static int checkItemLength(MemoryStream byteArrayStream, int len)
        {
            // For scalars len is a byte count and is compared directly. For lists it is a child
            // count, and a well-formed list passes because each child takes at least its one
            // format byte. For example, a len of 10 with 4 bytes left throws InvalidDataException.
            long remaining = byteArrayStream.Length - byteArrayStream.Position;
            if (len < 0 || len > remaining)
            {
                throw new InvalidDataException("Item length " + len + " exceeds remaining data length " + remaining);
            }
            return len;
        }
        #endregion

        #region Convert MemoryStream To Sml
        /// <summary>
        /// Renders one item, and for lists all of its children, as SML text, with the same header
        /// reading and recursion as FromMemoryStreamToSecsItem but straight into a string. Each
        /// value is followed by a space, so a U1 holding 1 and 2 becomes "&lt;U1 1 2 &gt;" and a
        /// list of it "&lt;L &lt;U1 1 2 &gt;&gt;", which FromSmlToSecsItem reads back.
        /// </summary>
        private static string FromMemoryStreamToSml(MemoryStream byteArrayStream)
        {
            RuntimeHelpers.EnsureSufficientExecutionStack();
            string returnStr = "<";
            byte[] typeByte = new byte[1];
            byteArrayStream.Read(typeByte, 0, 1);
            SecsItem.ItemType type = getItemType(typeByte[0]);
            int lenSize = getLenSize(typeByte[0]);
            int len = checkItemLength(byteArrayStream, getLenByte(byteArrayStream, lenSize));

            switch (type)
            {
                case SecsItem.ItemType.Ascii:   // String
                    byte[] ascii = new byte[len];
                    // The ASCII bytes are placed between single quotes without escaping, so a
                    // quote byte in the data appears in the text as it is.
                    returnStr = returnStr + "A '";
                    for (int i = 0; i < len; i++)
                    {
                        returnStr = returnStr + readChar(byteArrayStream).ToString();
                    }
                    returnStr = returnStr + "'";
                    break;
                case SecsItem.ItemType.JIS8:
                    byte[] jis = new byte[len];
                    byteArrayStream.Read(jis, 0, len);
                    returnStr = returnStr + "J ";
                    for (int i = 0; i < jis.Length; i++)
                    {
                        // JIS8 bytes are written as decimal numbers under the letter 'J', which
                        // the SML parser does not accept as a type.
                        returnStr = returnStr + jis[i] + " ";
                    }
                    break;
                case SecsItem.ItemType.Binary:  // Hex
                    byte[] bin = new byte[len];
                    byteArrayStream.Read(bin, 0, len);
                    returnStr = returnStr + "B ";
                    for (int i = 0; i < bin.Length; i++)
                    {
                        // Binary bytes are written in decimal, not hex, which is the form
                        // getByteArrayFromString parses back.
                        returnStr = returnStr + bin[i] + " ";
                    }
                    break;
                case SecsItem.ItemType.Boolean:
                    Boolean[] bin_bool = new Boolean[len];
                    returnStr = returnStr + "Boolean ";
                    for (int i = 0; i < len; i++)
                    {
                        // bool.ToString gives "True" or "False", which the SML parser accepts as
                        // values.
                        returnStr = returnStr + readBool(byteArrayStream).ToString() + " ";
                    }
                    break;
                case SecsItem.ItemType.F4:
                    float[] float_array = new float[len / 4];
                    returnStr = returnStr + "F4 ";
                    for (int i = 0; i < len / 4; i++)
                    {
                        // The invariant culture keeps '.' as the decimal mark, so the parser,
                        // which also reads floats under the invariant culture, gets the value
                        // back.
                        returnStr = returnStr + readFloat(byteArrayStream).ToString(CultureInfo.InvariantCulture) + " ";
                    }
                    break;
                case SecsItem.ItemType.F8:
                    double[] double_array = new double[len / 8];
                    returnStr = returnStr + "F8 ";
                    for (int i = 0; i < len / 8; i++)
                    {
                        returnStr = returnStr + readFloat8(byteArrayStream).ToString(CultureInfo.InvariantCulture) + " ";
                    }
                    break;
                case SecsItem.ItemType.U1:
                    byte[] ubyte = new byte[len];
                    byteArrayStream.Read(ubyte, 0, len);
                    returnStr = returnStr + "U1 ";
                    for (int i = 0; i < ubyte.Length; i++)
                    {
                        returnStr = returnStr + ubyte[i] + " ";
                    }
                    break;
                case SecsItem.ItemType.U2:
                    ushort[] ushortArray = new ushort[len / 2];
                    returnStr = returnStr + "U2 ";
                    for (int i = 0; i < len / 2; i++)
                    {
                        // Integer values are appended through string concatenation, so each is
                        // written in plain decimal digits.
                        returnStr = returnStr + readUShort(byteArrayStream) + " ";
                    }
                    break;
                case SecsItem.ItemType.U4:
                    uint[] uintArray = new uint[len / 4];
                    returnStr = returnStr + "U4 ";
                    for (int i = 0; i < len / 4; i++)
                    {
                        returnStr = returnStr + readUInt(byteArrayStream) + " ";
                    }
                    break;
                case SecsItem.ItemType.U8:
                    ulong[] ulongArray = new ulong[len / 8];
                    returnStr = returnStr + "U8 ";
                    for (int i = 0; i < len / 8; i++)
                    {
                        returnStr = returnStr + readULong(byteArrayStream) + " ";
                    }
                    break;
                case SecsItem.ItemType.I1:
                    sbyte[] sbyteArray = new sbyte[len];
                    returnStr = returnStr + "I1 ";
                    for (int i = 0; i < len; i++)
                    {
                        returnStr = returnStr + readSbyte(byteArrayStream) + " ";
                    }
                    break;
                case SecsItem.ItemType.I2:
                    short[] shortArray = new short[len / 2];
                    returnStr = returnStr + "I2 ";
                    for (int i = 0; i < len / 2; i++)
                    {
                        returnStr = returnStr + readShort(byteArrayStream) + " ";
                    }
                    break;
                case SecsItem.ItemType.I4:
                    int[] int32Array = new int[len / 4];
                    returnStr = returnStr + "I4 ";
                    for (int i = 0; i < len / 4; i++)
                    {
                        returnStr = returnStr + readInt(byteArrayStream) + " ";
                    }
                    break;
                case SecsItem.ItemType.I8:
                    Int64[] int64Array = new Int64[len / 8];
                    returnStr = returnStr + "I8 ";
                    for (int i = 0; i < len / 8; i++)
                    {
                        returnStr = returnStr + readLong(byteArrayStream) + " ";
                    }
                    break;
                case SecsItem.ItemType.List:  // list = 0 item
                    returnStr = returnStr + "L ";
                    for (int i = 0; i < len; i++)
                    {
                        // Children are appended directly after "L " from the same stream position,
                        // so the last child's '>' is followed right away by the list's own '>'.
                        returnStr = returnStr + FromMemoryStreamToSml(byteArrayStream);
                    }
                    break;
            }

            // Every item, scalar or list, is closed here, which gives the parser the closing
            // fragment it needs for each opened item.
            returnStr = returnStr + ">";

            return returnStr;
        }
        #endregion

        #endregion

        #region Regular Expression
        /// <summary>
        /// A static auto-property, so one value is shared by every caller in the process; it starts
        /// as false.
        /// </summary>
        public static bool RegEx { set; get; } = false;
        #endregion

    }
}
