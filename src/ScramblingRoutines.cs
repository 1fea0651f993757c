/*
 * Scrambles a byte range of the caller's buffer in place, in ways that can be reversed. SSet and
 * SunSet are an XOR-chaining pair: SSet repeats a pass nSeed times, and SunSet with the same range
 * and nSeed undoes it. TEASet and UnTEASet run TEA over the range in 8-byte blocks. Each block is
 * read as two little-endian 32-bit words through GetIntFromArray and written back the same way, so
 * for the same range the two methods undo each other.
 */
using System;

class ScramblingRoutines
{
    /// <summary>
    /// Reads four bytes at nIndex as a little-endian 32-bit value, so bytes 01 02 03 04 give
    /// 0x04030201.
    /// </summary>
    static private Int32 GetIntFromArray(byte[] arrFileData, int nIndex)
    {
        Int32 nReturnVal = 0;
        nReturnVal |= (Int32)(((uint)arrFileData[nIndex + 3] << 24) & 0xFF000000);
        nReturnVal |= ((int)arrFileData[nIndex + 2] << 16) & 0x00FF0000;
        nReturnVal |= ((int)arrFileData[nIndex + 1] << 8) & 0x0000FF00;
        nReturnVal |= ((int)arrFileData[nIndex + 0]) & 0x000000FF;

        return nReturnVal;
    }

    static public void SSet(byte[] arrSourceData, int nStart, int nCount, Int32 nSeed)
    {
        // A range that ends past the buffer is ignored without any error, and the data is left
        // unchanged.
        if (arrSourceData.Length < nStart + nCount)
        {
            // Data is not long enough to scramble
            return;
        }

        int nLoop;
        byte nPrevious;

        // Each pass XORs every byte with the previous output byte, and the chain starts from the
        // range's last byte. One pass turns {1,2,3} into {2,0,3}. An nSeed of zero or less leaves
        // the data unchanged.
        for (int j = 0; j < nSeed; j++)
        {
            nPrevious = arrSourceData[nStart + nCount - 1];

            for (nLoop = nStart; nLoop < (nStart + nCount) ; nLoop++)
            {
                arrSourceData[nLoop] = (byte)(arrSourceData[nLoop] ^ nPrevious);

                nPrevious = arrSourceData[nLoop];
            }
        }

        return;
    }

    static public void SunSet(byte[] arrSourceData, int nStart, int nCount, Int32 nSeed)
    {
        if (arrSourceData.Length < nStart + nCount)
        {
            // Data is not long enough to scramble
            return;
        }

        int nLoop;

        for (int j = 0; j < nSeed; j++)
        {
            // Walking backwards keeps each predecessor in its scrambled form, which is what the
            // XOR needs. After the loop the last byte is restored, so the first byte can then be
            // recovered from it. {2,0,3} returns to {1,2,3}.
            for (nLoop = (nStart + nCount) - 1; nLoop > nStart; nLoop--)
            {
                arrSourceData[nLoop] = (byte)(arrSourceData[nLoop] ^ arrSourceData[nLoop - 1]);
            }

            arrSourceData[nStart] = (byte)(arrSourceData[nStart] ^ arrSourceData[(nStart + nCount) - 1] );
        }

        return;
    }

    static public void TEASet(byte[] arrSourceData, int nStart, int nCount)
    {
        // Here is the key
        UInt32[] arrKey = { 0x00000000, 0x00000000, 0x00000000, 0x00000000 };

        UInt32[] v = new UInt32[2];
        UInt32[] a = new UInt32[2];

        // Blocks are handled 8 bytes at a time from nStart and overwrite the input.
        for( int i = nStart; i < nStart + nCount; i += 8)
        {
            a[0] = (UInt32)GetIntFromArray(arrSourceData,i);
            a[1] = (UInt32)GetIntFromArray(arrSourceData,i+4);

           TEA_Encipher(a, ref v, arrKey);

            arrSourceData[i+0] = (byte)((v[0] >> 0) & 0xFF);
            arrSourceData[i+1] = (byte)((v[0] >> 8) & 0xFF);
            arrSourceData[i+2] = (byte)((v[0] >> 16) & 0xFF);
            arrSourceData[i+3] = (byte)((v[0] >> 24) & 0xFF);
            arrSourceData[i+4] = (byte)((v[1] >> 0) & 0xFF);
            arrSourceData[i+5] = (byte)((v[1] >> 8) & 0xFF);
            arrSourceData[i+6] = (byte)((v[1] >> 16) & 0xFF);
            arrSourceData[i+7] = (byte)((v[1] >> 24) & 0xFF);
        }
    }

    static private void TEA_Encipher(UInt32[] arrSourceData, ref UInt32[] arrTargetData, UInt32[] k)
    {
        UInt32 y = arrSourceData[0];
        UInt32 z = arrSourceData[1];

        UInt32 sum = 0;
        UInt32 delta = 0x9e3779b9;

        UInt32 k0 = k[0];
        UInt32 k1 = k[1];
        UInt32 k2 = k[2];
        UInt32 k3 = k[3];

        // Runs 32 rounds. Each round adds delta to sum first and then updates y, then z.
        UInt32 n = 32;

        while (n-- > 0) {
            sum += delta;
            y += ((z << 4) + k0) ^ (z + sum) ^ ((z >> 5) + k1);
            z += ((y << 4) + k2) ^ (y + sum) ^ ((y >> 5) + k3);
        }

        arrTargetData[0] = y;
        arrTargetData[1] = z;
    }

    static public void UnTEASet(byte[] arrSourceData, int nStart, int nCount)
    {
        // Here is the key
        UInt32[] arrKey = { 0x00000000, 0x00000000, 0x00000000, 0x00000000 };

        UInt32[] v = new UInt32[2];
        UInt32[] a = new UInt32[2];

        for( int i = nStart; i < nStart + nCount; i += 8)
        {
            a[0] = (UInt32)GetIntFromArray(arrSourceData,i);
            a[1] = (UInt32)GetIntFromArray(arrSourceData,i+4);

            TEA_Decipher(a, ref v, arrKey);

           arrSourceData[i+0] = (byte)((v[0] >> 0) & 0xFF);
           arrSourceData[i+1] = (byte)((v[0] >> 8) & 0xFF);
           arrSourceData[i+2] = (byte)((v[0] >> 16) & 0xFF);
           arrSourceData[i+3] = (byte)((v[0] >> 24) & 0xFF);
           arrSourceData[i+4] = (byte)((v[1] >> 0) & 0xFF);
           arrSourceData[i+5] = (byte)((v[1] >> 8) & 0xFF);
           arrSourceData[i+6] = (byte)((v[1] >> 16) & 0xFF);
           arrSourceData[i+7] = (byte)((v[1] >> 24) & 0xFF);
        }
    }

	static private void TEA_Decipher(UInt32[] arrSourceData, ref UInt32[] arrTargetData, UInt32[] k)
	{
        UInt32 y = arrSourceData[0];
        UInt32 z = arrSourceData[1];

        // Starts sum at 32 times delta modulo 2^32. It then undoes the rounds in reverse order, z
        // before y, subtracting delta after each, so it exactly inverts TEA_Encipher.
        UInt32 sum = 0xC6EF3720;
        UInt32 delta = 0x9e3779b9;

        UInt32 k0 = k[0];
        UInt32 k1 = k[1];
        UInt32 k2 = k[2];
        UInt32 k3 = k[3];

        UInt32 n = 32;

        while (n-- > 0) {
            z -= ((y << 4) + k2) ^ (y + sum) ^ ((y >> 5) + k3);
            y -= ((z << 4) + k0) ^ (z + sum) ^ ((z >> 5) + k1);
            sum -= delta;
        }

        arrTargetData[0] = y;
        arrTargetData[1] = z;
    }

}
/* This is the end of the class */
