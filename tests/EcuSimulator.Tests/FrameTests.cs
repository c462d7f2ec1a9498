/*
 * Tests the framing helpers: building a 41-byte response frame, generating and checking its CRC,
 * extracting the payload, and the protocol and baud byte mappings. The assembly attribute turns
 * off parallel test runs for the whole test assembly. The other test classes depend on this
 * because they change the static Settings.Default.ApiServerUrl and Utils.SaveDirectory.
 */
using EcuSimulator.Utilities;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EcuSimulator.Tests
{
    public class FrameTests
    {
        /// <summary>
        /// A response frame as the board sends it: A0 C5, filler, payload from byte 5, CRC at 37.
        /// </summary>
        private static byte[] Frame(params byte[] payload)
        {
            // Bytes 0 to 36 are covered by the CRC and bytes 37 to 40 hold it, so a payload
            // starting at 5 can be at most 32 bytes long.
            byte[] data = new byte[41];
            // Every byte that is not set below stays 0xFF, the filler ParseResponse skips.
            Utils.FillArray<byte>(ref data, 0xFF);
            data[0] = 0xA0;
            data[1] = 0xC5;
            payload.CopyTo(data, 5);
            Utils.GenerateCrc32(ref data, 37);
            return data;
        }

        [Fact]
        public void FrameWithItsCrcGivesItsPayloadAndAChangedByteGivesNull()
        {
            byte[] frame = Frame(0x53, 0x4E, 0x31, 0x4C);

            Assert.True(Utils.ConfirmCRC(frame));
            Assert.Equal(new byte[] { 0x53, 0x4E, 0x31, 0x4C }, Utils.ParseResponse(frame));
            // An 0xFF between payload bytes is kept; only the filler after the last payload byte
            // is dropped.
            Assert.Equal(new byte[] { 0x53, 0xFF, 0x31 }, Utils.ParseResponse(Frame(0x53, 0xFF, 0x31)));

            // Flipping one bit in the payload must break the CRC, and ParseResponse then gives
            // null instead of a payload.
            frame[6] ^= 0x01;
            Assert.False(Utils.ConfirmCRC(frame));
            Assert.Null(Utils.ParseResponse(frame));
        }

        [Fact]
        public void FramesOfAnotherLengthOrOnlyFillerGiveNull()
        {
            byte[] shorter = new byte[40];
            System.Array.Copy(Frame(0x01), shorter, 40);
            // A copy one byte short, missing the last CRC byte, gives null.
            Assert.Null(Utils.ParseResponse(shorter));
            // A frame with a valid CRC but only filler gives null, not an empty array.
            Assert.Null(Utils.ParseResponse(Frame()));
        }

        [Fact]
        public void CrcIsStoredMostSignificantByteFirst()
        {
            // CRC-32/MPEG-2 check value: "123456789" gives 0x0376E6E7.
            byte[] data = new byte[13];
            System.Text.Encoding.ASCII.GetBytes("123456789").CopyTo(data, 0);
            // GenerateCrc32 writes the 4 CRC bytes right after the given length, so the array
            // needs 4 spare bytes.
            Utils.GenerateCrc32(ref data, 9);
            Assert.Equal(new byte[] { 0x03, 0x76, 0xE6, 0xE7 }, new[] { data[9], data[10], data[11], data[12] });
        }

        [Fact]
        public void ChecksumCalculatorGivesTheCrcTheFrameCarries()
        {
            byte[] frame = Frame(0x12, 0x34);
            uint[] first37 = new uint[37];
            // CRC32_MPEG_2 takes one byte per uint, the same form the checksum calculator passes.
            for (int i = 0; i < 37; i++) first37[i] = frame[i];

            uint crc = BufferHandler.CRC32_MPEG_2(first37, 37);

            // Shifts of 24, 16, 8 and 0 split the uint into the most-significant-first order the
            // frame stores.
            Assert.Equal(new[] { frame[37], frame[38], frame[39], frame[40] },
                new[] { (byte)(crc >> 24), (byte)(crc >> 16), (byte)(crc >> 8), (byte)crc });
        }

        [Fact]
        public void BufferReadsBackTheInt16ItWasGiven()
        {
            BufferHandler buffer = new BufferHandler();
            buffer.Add<short>(-2);
            Assert.Equal((short)-2, buffer.Get<short>(0, 0));
        }

        [Fact]
        public void ProtocolAndBaudBytesOfFrameA0B5()
        {
            Assert.Equal(0xAA, Protocols.J1939.GetProtocolByte());
            Assert.Equal(0xBB, Protocols.OBDII.GetProtocolByte());
            Assert.Equal(0xDD, Protocols.J1587.GetProtocolByte());
            // OR-ing two protocols gives a value with no byte of its own, so it maps to 0x00.
            Assert.Equal(0x00, (Protocols.J1939 | Protocols.OBDII).GetProtocolByte());
            Assert.Equal(0xAA, BaudRates._250K.GetBaudByte());
            Assert.Equal(0xBB, BaudRates._500K.GetBaudByte());
            Assert.Equal(0xFF, BaudRates._DEFAULT.GetBaudByte());
        }

        [Fact]
        public void ConnectionPageOffersTheBaudsOfEachProtocol()
        {
            Assert.Equal(new[] { BaudRates._250K, BaudRates._500K }, Protocols.OBDII.getBauds());
            Assert.Equal(new[] { BaudRates._DEFAULT }, Protocols.J1587.getBauds());
            Assert.Equal(2, Protocols.J1587.GetProtocolIndex());
        }
    }
}
