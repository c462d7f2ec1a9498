/*
 * Builds and reads byte buffers, keeping the bytes in a growable list and writing or reading 16-
 * and 32-bit integers in the order set by Endianess. The writers append to the end of Buffer,
 * while the readers take an absolute position, so a frame is built with the Add methods and
 * decoded at known offsets. A separate static routine computes a CRC-32 over an array of words.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace EcuSimulator.Utilities
{
    public class BufferHandler : IDisposable
    {
        public enum Endianness
        {
            Big = 0,
            Little = 1,
        }

        public enum PackageResult
        {
            None = 0,
            Complete = 1,
            CRC_Error = 2,
            Incomplete = 3
        }

        /// <summary>
        /// Constructors that take no Endianness leave this at the enum's default value 0, which is
        /// Big.
        /// </summary>
        public Endianness Endianess { get; set; }
        public List<byte> Buffer { get; set; }
        public string Text;
        public PackageResult CommandComplete;

        public BufferHandler()
        {
            Buffer = new List<byte>();
            CommandComplete = PackageResult.None;
        }

        public BufferHandler(Endianness e)
        {
            Buffer = new List<byte>(0);
            Endianess = e;
        }

        public BufferHandler(byte[] b, Endianness e)
        {
            Endianess = e;
            Buffer = new List<byte>(b);
        }

        public BufferHandler(byte[] b)
        {
            Buffer = new List<byte>(b);
        }

        public BufferHandler(string s)
        {
            Buffer = new List<byte>(Encoding.ASCII.GetBytes(s));
        }

        public BufferHandler(string s, Endianness e)
        {
            Endianess = e;
            Buffer = new List<byte>(Encoding.ASCII.GetBytes(s));
        }

        protected const int SBP_HEADER_LENGTH_LOCATION = 0;
        protected const int SBP_DATA_LENGTH_LOCATION = 2;
        protected const int SBP_CHECKSUM_LOCATION = 4;
        protected const int SBP_TAG_LOCATION = 5;
        protected const int SBP_PARSER_LOCATION = 6;
        protected const int SBP_HEADER_LENGTH = 7;

        public void Dispose()
        {
        }

        /// <summary>
        /// Chooses the writer by the runtime type of data: strings are appended as ASCII, Int16 and
        /// Int32 go through the integer writers by way of their text form, and any other type
        /// appends nothing.
        /// </summary>
        public void Add<T>(T data)
        {
            if (Type.GetTypeCode(data.GetType()) == TypeCode.String)
            {
                byte[] b = Encoding.ASCII.GetBytes(data.ToString());
                Buffer.AddRange(b);
            }
            else if (Type.GetTypeCode(data.GetType()) == TypeCode.Int16)
            {
                AddInt16(Int16.Parse(data.ToString()));
            }
            else if (Type.GetTypeCode(data.GetType()) == TypeCode.Int32)
            {
                AddInt32(Int32.Parse(data.ToString()));
            }
        }

        public void AddByte(byte data)
        {
            Buffer.Add(data);
        }

        /// <summary>
        /// Only the low 16 bits of val are written, because each byte cast drops the higher bits;
        /// 0x1234 is stored as 12 34 in Big order and 34 12 in Little.
        /// </summary>
        public void AddInt16(int val)
        {
            if (Endianess == Endianness.Big)
            {
                Buffer.Add((byte)(val >> 8));
                Buffer.Add((byte)(val & 0xFF));
            }
            else
            {
                Buffer.Add((byte)(val & 0xFF));
                Buffer.Add((byte)(val >> 8));
            }
        }

        /// <summary>
        /// Splits val into 16-bit halves and lets AddInt16 order the bytes within each, so
        /// 0x01020304 becomes 01 02 03 04 in Big order and 04 03 02 01 in Little.
        /// </summary>
        public void AddInt32(int val)
        {
            if (Endianess == Endianness.Big)
            {
                AddInt16(val >> 16);
                AddInt16(val & 0xFFFF);
            }
            else
            {
                AddInt16(val & 0xFFFF);
                AddInt16(val >> 16);
            }
        }

        public void AddArray(byte[] data)
        {
            Buffer.AddRange(data);
        }

        /// <summary>
        /// The first argument is used only for its type; for any type other than Int16 or Int32,
        /// the result stays 0 and is converted to T.
        /// </summary>
        public T Get<T>(T type, int pos) where T : IConvertible
        {
            int result = 0;
            if (Type.GetTypeCode(type.GetType()) == TypeCode.Int16)
            {
                result = (short)GetInt16(pos);
            }
            else if (Type.GetTypeCode(type.GetType()) == TypeCode.Int32)
            {
                result = GetInt32(pos);
            }
            // ChangeType is checked and GetInt16 does not sign-extend, so an Int16 read is cast
            // to short first: 0xFFFE gives -2.
            return (T)Convert.ChangeType(result, typeof(T));
        }

        /// <summary>
        /// Needs pos + 1 inside Buffer; the result is unsigned, from 0 to 65535, so bytes 12 34
        /// give 0x1234 in Big order.
        /// </summary>
        public int GetInt16(int pos)
        {
            int result = 0;
            if (Endianess == Endianness.Big)
            {
                result = Buffer[pos] << 8;
                result += Buffer[pos + 1];
            }
            else
            {
                result = Buffer[pos];
                result += Buffer[pos + 1] << 8;
            }
            return result;
        }

        /// <summary>
        /// A high half of 0x8000 or more shifts into the sign bit, so the result can be negative.
        /// </summary>
        public int GetInt32(int pos)
        {
            int result = 0;
            if (Endianess == Endianness.Big)
            {
                result = GetInt16(pos) << 16;
                result += GetInt16(pos + 2);
            }
            else
            {
                result = GetInt16(pos);
                result += GetInt16(pos + 2) << 16;
            }
            return result;
        }

        /// <summary>
        /// Starts from 0xFFFFFFFF, with no final inversion; each element is shifted left 24 bits,
        /// so only its low 8 bits reach the CRC.
        /// </summary>
        public static uint CRC32_MPEG_2(uint[] data, int length)
        {
            uint j;
            uint crc = 0xFFFFFFFF;

            uint i = 0;

            while (length-- != 0)
            {
                crc ^= data[i] << 24;
                ++i;

                for (j = 0; j < 8; j++)
                {
                    if ((crc & 0x80000000) != 0)
                        crc = (crc << 1) ^ 0x04C11DB7;
                    else
                        crc = (crc << 1);
                }
            }
            return (crc);
        }

    }
}
