/*
 * Computes a table-driven reflected CRC-32 over a byte array. The 256-entry table is built on the
 * first Calculate call and reused by that instance afterwards.
 */
using System;

class CRC32
{
    public uint Calculate(byte[] arrBuffer, UInt32 nCRC = 0xFFFFFFFF)
    {
        if (!m_bTableMade)
        {
            MakeTable();
        }

        byte nIndex;

        for (int i = 0; i < arrBuffer.Length; i++)
        {
            // The register's low byte XOR the data byte picks the table entry. No final inversion
            // is applied, so a returned value can be passed back as nCRC to continue over more
            // data.
            nIndex = (byte)(arrBuffer[i] ^ (nCRC & 0xFF));
            nCRC = (nCRC >> 8) ^ m_arrTable[nIndex];
        }

        return nCRC;
    }

    private int MakeTable()
    {
        uint reverse;

        for (uint j = 0; j < 0xFF + 1; j++)
        {
            reverse = j;

            for (int k = 8; k > 0; k--)
            {
                if ( 0x01 == (reverse & 0x01))
                {
                    reverse = (reverse >> 1) ^ 0xEDB88320;
                }
                else
                {
                    reverse >>= 1;
                }
            }

            m_arrTable[j] = reverse;
        }

        m_bTableMade = true;

        return 0;
    }

    private bool m_bTableMade;
    private UInt32[] m_arrTable = new UInt32[0xFF + 1];
}
