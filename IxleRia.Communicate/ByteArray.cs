/*
 * Static helpers for raw byte buffers: bounded copies, prefix comparisons, and reading or writing
 * 16-bit values stored high byte first. The shorter overloads work out a count and pass it to the
 * full overload, so all range checks happen in one place.
 */
using System;

namespace IxleRia.Communicate
{
	/// <summary>
	/// Class to work with ´byte arrays.
	/// </summary>
	#region ByteArray
    public static class ByteArray
    {
        static public void Copy(byte[] FromArray, int FromIndex, ref byte[] ToArray, int ToIndex, int Count)
        {
	    	if ((FromIndex + Count) > FromArray.Length) throw new ArgumentOutOfRangeException("Count", "FromArray is to small");

			// A null destination is allocated just large enough and handed back through the ref
			// parameter, so copying 3 bytes to index 2 gives a 5-byte array whose first two bytes
			// are zero.
			if (ToArray == null) ToArray = new byte[Count + ToIndex];
			else if ((ToIndex + Count) > ToArray.Length) throw new ArgumentOutOfRangeException("Count", "ToArray is to small");
            
            for (int i = 0; i < Count; i++)
                ToArray[ToIndex + i] = FromArray[FromIndex + i];
        }

        static public void Copy(byte[] FromArray, int FromIndex, ref byte[] ToArray, int ToIndex)
	    {
	    	// Copies everything from FromIndex to the end of the source.
	    	Copy(FromArray, FromIndex, ref ToArray, ToIndex, FromArray.Length - FromIndex);
        }

        static public bool Compare(byte[] Array1, byte[] Array2, int Count)
        {
	    	if (Count > Array1.Length) throw new ArgumentOutOfRangeException("Count", "Array1 is to small");
			if (Count > Array2.Length) throw new ArgumentOutOfRangeException("Count", "Array2 is to small");
			
            for (int i = 0; i < Count; i++)
				if (Array1[i] != Array2[i]) return false;
			return true;
        }

        static public bool Compare(byte[] Array1, byte[] Array2)
        {
        	int Range;
        	// Only the shared prefix is compared, so {1,2} and {1,2,3} count as equal.
        	if (Array1.Length > Array2.Length) Range = Array2.Length;
        	else Range = Array1.Length;
        	
            return Compare(Array1, Array2, Range);
        }

	    static public ushort GetWord(byte[] Array1, int Index)
	    {
	    	if (Array1 == null) throw new ArgumentNullException("Array1 must not be null");
	    	if (Array1.Length < Index + 2) throw new ArgumentOutOfRangeException("Index", "Array1 is to small");

	    	// The byte at Index is the high byte: {0x12, 0x34} reads as 0x1234.
	    	return (ushort) ((Array1[Index] << 8) + Array1[Index+1]);
	    }

	    static public void SetWord(byte[] Array1, int Index, ushort word)
	    {
			if (Array1 == null) throw new ArgumentNullException("Array1 must not be null");
	    	if (Array1.Length < Index + 2) throw new ArgumentOutOfRangeException("Index", "Array1 is to small");

	    	// Inverse of GetWord: 0x1234 is stored as 0x12 followed by 0x34.
	    	Array1[Index]   = (byte) (word >> 8);
	    	Array1[Index+1] = (byte) (word & 0xFF);
	    }
    }
    #endregion ByteArray
}
