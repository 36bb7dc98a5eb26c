/*
 * Byte helpers for bootFromUart; the CRC16 is UartControl.DataHandle's.
 */
namespace A600_4G_01_debugger
{
    /// <summary>
    /// Byte helpers that send copying and the CRC through a DataHandle, so results match
    /// UartControl's.
    /// </summary>
    class App_string
    {
        private UartControl.DataHandle handle = new UartControl.DataHandle();

        public void bytesSet(byte[] dst, int offset, int count, byte value)
        {
            for (int i = 0; i < count; i++) dst[offset + i] = value;
        }
        public void bytesCopy(byte[] dst, int dstOffset, byte[] src, int srcOffset, int count)
        {
            handle.memcpy(dst, dstOffset, src, srcOffset, count);
        }
        /// <summary>
        /// Same CRC-16/MODBUS as DataHandle.CRC16; len is a ushort, so at most 65535 bytes are
        /// covered.
        /// </summary>
        public ushort CRC16(byte[] data, ushort len)
        {
            return handle.CRC16(data, len);
        }
    }
}
