using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using EcuSimulator.ProtocolParams;
using EcuSimulator.Utilities;
using System.Diagnostics;
using DeviceId;

namespace EcuSimulator.Utilities
{
    /// <summary>
    /// A collection of various utilities.
    /// </summary>
    public class Utils
    {
        public static string WebServerUrl = "https://downloads.example/app/";
        public static string ApplicationManifest = "https://downloads.example/app/App.application";
        public static string ApplicationName = "Guardian Engine ECU Simulator";

        //Key 32 bytes
        public static readonly byte[] EncryptionKey =
        {
            0x00, 0x00, 0x00, 0x00,  0x00, 0x00, 0x00, 0x00,  0x00, 0x00, 0x00, 0x00,  0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00,  0x00, 0x00, 0x00, 0x00,  0x00, 0x00, 0x00, 0x00,  0x00, 0x00, 0x00, 0x00,
        };

        /// <summary>
        /// The pattern is unanchored, so IsMatch accepts any text containing at least one digit,
        /// such as "a1".
        /// </summary>
        public static readonly Regex NumberInput = new Regex("[0-9]+");

        /// <summary>
        /// Appends forward slashes to the AppData path; Windows file APIs accept them mixed with
        /// backslashes.
        /// </summary>
        public static string SaveDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "/ECU_Simulator/";

        public static String[] ProtocolList = { "J1939", "OBDII (ISO 15765)", "J1587 / J1708" };

        /// <summary>
        /// Built once from SaveDirectory during static initialisation, so reassigning SaveDirectory
        /// later does not update this path.
        /// </summary>
        public static string FirmwareFolder = SaveDirectory + "Firmware/";
        public static string SaveFileName = "ECU_Simulator_Parameters";
        /// <summary>
        /// 17 characters, the standard VIN length.
        /// </summary>
        public static string DefaultVin = "4T1BE46K88U781490";

        /// <summary>
        /// CRC-32/MPEG-2: polynomial 0x04C11DB7, MSB first, initial value 0xFFFFFFFF, no final XOR.
        /// It covers bytes 0 to crcStartIndex-1 and writes 4 bytes at crcStartIndex, so the buffer
        /// needs at least crcStartIndex + 4 bytes.
        /// </summary>
        public static void GenerateCrc32(ref byte[] buffer, int crcStartIndex)
        {
            int i;
            uint crc = 0xFFFFFFFF;

            for (i = 0; i < crcStartIndex; i++)
            {
                // Each byte enters at the top of the register, matching the MSB-first bit order.
                crc = crc ^ ((uint)buffer[i] << 24);
                for (int j = 0; j < 8; j++)
                {
                    uint msb = crc >> 31;
                    crc <<= 1;
                    // (0 - msb) is 0xFFFFFFFF when the shifted-out bit was 1 and 0 otherwise, so
                    // the polynomial is XORed in without a branch.
                    crc = crc ^ ((0 - msb) & 0x04C11DB7);
                }
            }

            // GetBytes follows machine byte order. On little-endian hardware the reversed loop
            // stores the CRC most significant byte first, so 0x12345678 becomes 12 34 56 78.
            var vals = BitConverter.GetBytes(crc);
            for (i = (vals.Length - 1); i >= 0; i--)
            {
                buffer[crcStartIndex++] = vals[i];
            }
        }

        /// <summary>
        /// Serializes the specified object and writes it to a JSON file located in the save directory.
        /// </summary>
        /// <param name="protocol">The network protocol enum of the specified object.</param>
        /// <param name="data">The object to serialize.</param>
        public static void SaveParameters(Protocols protocol, object data)
        {
            // Serialised outside the try, so a serialisation error propagates to the caller, while
            // file errors are shown to the user.
            string jsonData = JsonConvert.SerializeObject(data);
            try
            {
                Directory.CreateDirectory(SaveDirectory);
                // This gives a name like "ECU_Simulator_Parameters_J1939.json", which must match
                // the name LoadParameters builds.
                File.WriteAllText(SaveDirectory + SaveFileName + "_" + protocol.ToString() + ".json", jsonData);
            }
            catch (Exception e)
            {
                Debug.WriteLine(e.Message + "\n" + e.StackTrace);
                MessagePrompts.ShowGenericErrorMessage("Unable to save the parameters.\n" + e.Message);
            }
        }

        /// <summary>
        /// Loads the file containing the data for the specified network protocol.
        /// </summary>
        /// <param name="protocol">The network protocol of the specified data to load.</param>
        /// <returns>A Parameters object containing the protocol data that was previously saved, or <b>null</b> if the protocol file does not exist.</returns>
        public static Parameters LoadParameters(Protocols protocol)
        {
            // Returns null when no file exists for the protocol, and also for any protocol other
            // than the three handled below.
            if (File.Exists(SaveDirectory + SaveFileName + "_" + protocol.ToString() + ".json"))
            {
                using (StreamReader file = new StreamReader(SaveDirectory + SaveFileName + "_" + protocol.ToString() + ".json"))
                {
                    string jsonData = file.ReadToEnd();
                    switch (protocol)
                    {
                        case Protocols.J1939:

                            try
                            {
                                // A file in the older J1939 layout fails to deserialise here and
                                // is converted in the catch. An error in that second attempt
                                // propagates to the caller.
                                return JsonConvert.DeserializeObject<J1939Parameters>(jsonData);
                            }
                            catch(Exception) //Convert data if save is containing older format
                            {
                                Debug.WriteLine("Using Legacy Parameter Save data");
                                var legacyData = JsonConvert.DeserializeObject<J1939ParametersLegacy>(jsonData);
                                // The legacy data holds only on/off flags for the speed sources
                                // and must have at least four entries. Each converted source
                                // starts with Value 0.
                                var speedSources = new SpeedSource[]
                                {
                                    new SpeedSource() { Enabled = legacyData.SpeedSources[0], Value = 0 },
                                    new SpeedSource() { Enabled = legacyData.SpeedSources[1], Value = 0 },
                                    new SpeedSource() { Enabled = legacyData.SpeedSources[2], Value = 0 },
                                    new SpeedSource() { Enabled = legacyData.SpeedSources[3], Value = 0 },
                                };
                                var converted = new J1939Parameters()
                                {
                                    VIN = legacyData.VIN,
                                    Rpm = legacyData.Rpm,
                                    Speed = legacyData.Speed,
                                    SpeedSources = speedSources,
                                    EIT = legacyData.EIT,
                                    ECT = legacyData.ECT,
                                    EOT = legacyData.EOT,
                                    EFT = legacyData.EFT,
                                    EET = legacyData.EET,
                                    TotalEngineHours = legacyData.TotalEngineHours,
                                    TotalVehicleHours = legacyData.TotalVehicleHours,
                                    TotalIdleHours = legacyData.TotalIdleHours,
                                    TotalPtoHours = legacyData.TotalPtoHours,
                                    TotalEngineRevs = legacyData.TotalEngineRevs,
                                    TotalEngineFuel = legacyData.TotalEngineFuel,
                                    TotalVehicleDist = legacyData.TotalVehicleDist,
                                };
                                // The converted object is not written back, so the file keeps the
                                // old layout until it is saved again.
                                return converted;
                            }
                        case Protocols.OBDII:
                            return JsonConvert.DeserializeObject<OBD2Parameters>(jsonData);
                        case Protocols.J1587:
                            return JsonConvert.DeserializeObject<J1587Parameters>(jsonData);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Generates a random string
        /// </summary>
        /// <param name="length"></param>
        /// <returns></returns>
        public static string GenerateRandomString(int length)
        {
            // A new Random is seeded from the clock on each call, so calls within the same clock
            // tick can return the same string. A length of 0 or less returns "".
            var random = new Random();
            string characters = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
            string result = "";

            for (int i = 0; i < length; i++)
            {
                result += characters[random.Next(0, characters.Length)];
            }

            return result;
        }

        /// <summary>
        /// Hashes a string with the SHA256 encryption algorithm.
        /// </summary>
        /// <param name="inputString">The string to hash.</param>
        /// <returns>A byte array of the hashed string.</returns>
        private static byte[] GetHash(string inputString)
        {
            // SHA-256 over the UTF-8 bytes of the input; a null input throws.
            using (HashAlgorithm algorithm = SHA256.Create())
                return algorithm.ComputeHash(Encoding.UTF8.GetBytes(inputString));
        }

        /// <summary>
        /// Hashes a string with the SHA256 encryption algorithm.
        /// </summary>
        /// <param name="inputString">The string to hash.</param>
        /// <returns>A Base 64 encoded string of the hashed string.</returns>
        public static string GetHashString(string inputString)
        {
            byte[] hashed = GetHash(inputString);
            // The 32-byte digest always encodes to 44 Base64 characters, ending in one '='.
            return Convert.ToBase64String(hashed);
        }

        /// <summary>
        /// Fills an array with a value.
        /// </summary>
        /// <typeparam name="T">The array type.</typeparam>
        /// <param name="array">The array containing the value.</param>
        /// <param name="value">The value to replace in the array.</param>
        public static void FillArray<T>(ref T[] array, T value)
        {
            for (int i = 0; i < array.Length; i++)
            {
                array[i] = value;
            }
        }

        /// <summary>
        /// Converts a byte array into a formatted string.
        /// </summary>
        /// <param name="data">The data to convert.</param>
        /// <param name="offset">The offset to read from.</param>
        /// <param name="length">The length of the data read.</param>
        /// <returns>A string containing the converted byte data.</returns>
        public static String ByteArrayToString(byte[] data, int offset, int length)
        {
            // Returns "" both for null data and for a range past the end, so an empty result does
            // not show which case occurred.
            if (data == null || offset + length > data.Length)
                return "";
            string str = "";

            for (int i = offset; i < offset + length; i++)
            {
                // Each byte maps to the char with the same code (0-255), the inverse of
                // StringToByteArray.
                str += (char)data[i];
            }
            return str;
        }

        /// <summary>
        /// Converts a string to a byte array.
        /// </summary>
        /// <param name="str">The string to convert.</param>
        /// <returns>A byte array containing the string data.</returns>
        public static byte[] StringToByteArray(string str)
        {
            // One byte per char, and chars above 0xFF keep only their low 8 bits. An empty string
            // yields an empty array.
            byte[] b = new byte[str.Length];
            if (!str.IsEmpty())
            {

                for (int i = 0; i < str.Length; i++)
                {
                    b[i] = (byte)str[i];
                }
            }

            return b;
        }

        /// <summary>
        /// Converts a byte arrary into a formatted string of the hexidecimal values.
        /// </summary>
        /// <param name="data">The data to convert.</param>
        /// <returns>A string containing the hexidecimal values of the byte array.</returns>
        public static String ByteArrayToHexStr(byte[] data)
        {
            // The output is uppercase hex pairs joined by dashes, such as "A0-AE-FF".
            return BitConverter.ToString(data);
        }

        /// <summary>
        /// Parses an ECU Simulator frame of data to get the container information. Used to calculate the data frame CRC to be compared to the partial CRC of the ECU Simulator frames.
        /// </summary>
        /// <param name="data">The data frame to parse.</param>
        /// <returns>A byte array containing non system data.</returns>
        public static byte[] ParseResponse(byte[] data)
        {
            //First 5 bytes are headers going in, and data coming out
            //Last 4 bytes are crcs coming out
            //If we get all "FF" that means our request failed.
            List<byte> newDataSet = new List<byte>();

            //Check the CRC before parsing.
            //Note - this only checks the data integrity of the message; it will not tell us whether or not our command was valid or not.
            //Wait for response timeouts would handle that.
            if (ConfirmCRC(data))
            {

                //If we're here, the CRC values match.
                //Filler data is not sent back to the caller. It follows the payload, so only the
                //0xFF bytes after the last other byte are left out, and a 0xFF within the payload
                //keeps its place.
                int end = data.Length - 4;
                while (end > 5 && data[end - 1] == 0xFF)
                    end--;
                for (int i = 5; i < end; i++)
                {
                    newDataSet.Add(data[i]);
                }
            }

            // Null covers three cases: a wrong length, a CRC mismatch, and a payload made only of
            // filler.
            if (newDataSet.Count > 0)
                return newDataSet.ToArray();
            return null;
        }

        /// <summary>
        /// Takes a data frame and confirms its CRC is correct.
        /// </summary>
        /// <param name="data">The data frame to check.</param>
        /// <returns><b>True</b> if the frame of data passes its CRC; <b>False</b> otherwise.</returns>
        public static bool ConfirmCRC(byte[] data)
        {
            // Only 41-byte frames can pass; any other length returns false without computing a
            // CRC.
            if (data.Length == 41)
            {
                byte[] crc = new byte[41]; //copy data receieved into separate buffer so we don't modify it
                for (int i = 0; i < data.Length; i++) crc[i] = data[i];

                //generates the a CRC from the copied buffer
                GenerateCrc32(ref crc, 37);

                //compares the original CRC with the new CRC 
                for (int i = 37; i < data.Length; i++)
                {
                    //CRC mismatch - returns false
                    if (crc[i] != data[i])
                        return false;
                }

                return true;
            }
            return false;
        }

        /// <summary>
        /// Encrypts a file using AES256 with a given encryption key.
        /// </summary>
        /// <param name="sourceFile">The file path of the file to be encrypted.</param>
        /// <param name="destFile">The file path of the file to contain the encrypted data.</param>
        /// <returns><b>True</b> if the encryption is successful; <b>False</b> if there was an error in the encryption process.</returns>
        public static bool EncryptFile(string sourceFile, string destFile)
        {
            // Zero padding fills the last block to 16 bytes with zeros. A 20-byte file becomes 32
            // bytes of ciphertext, while a 32-byte file gets no extra block.
            Aes aes = Aes.Create();
            aes.Padding = PaddingMode.Zeros;
            aes.Key = EncryptionKey;
            aes.IV = new byte[16];
            
            // Both names are combined with SaveDirectory. The destination is created or truncated
            // before the source is opened, so a missing source leaves an empty destination and
            // returns false.
            using (FileStream dest = new FileStream(Path.Combine(SaveDirectory, destFile), FileMode.Create))
            {
                CryptoStream encryptStream = new CryptoStream(dest, aes.CreateEncryptor(), CryptoStreamMode.Write);

                try
                {
                    using (FileStream source = new FileStream(Path.Combine(SaveDirectory, sourceFile), FileMode.Open))
                    {
                        //Byte order swapped
                        byte[] fileLen = BitConverter.GetBytes(source.Length);
                        // The 8-byte length is written to dest unencrypted, ahead of the
                        // ciphertext. With zero padding, it is the only record of the original
                        // size.
                        foreach (var b in fileLen) dest.WriteByte(b);

                        source.CopyTo(encryptStream);
                        encryptStream.Flush();
                        encryptStream.Close();
                    }
                }
                catch (Exception ex)
                {
                    Debug.WriteLine(ex.Message + "\n" + ex.StackTrace);
                    return false;
                }
                finally
                {
                    encryptStream.Dispose();
                    aes.Dispose();
                }
            }

            return true;
        }

        /// <summary>
        /// Gets the current date in milliseconds from January 1, 1970 to the present time.
        /// </summary>
        /// <returns>The current date in milliseconds.</returns>
        public static long GetCurrentDateMillis()
        {
            // Milliseconds since the Unix epoch in UTC; the cast truncates toward zero.
            return (long)DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalMilliseconds;
        }

        /// <summary>
        /// Converts a millisecond time frame from January 1, 1970 into a date.
        /// </summary>
        /// <param name="millis">The amount of time in milliseconds from January 1, 1970.</param>
        /// <returns>A DateTime object containing the converted date.</returns>
        public static DateTime ConvertMilliToDate(long millis)
        {
            // The result has DateTimeKind.Unspecified but holds UTC time; for example, 86,400,000
            // gives one day after the epoch.
            var startDate = new DateTime(1970, 1, 1);
            var convertedMillis = startDate.AddMilliseconds(millis);

            return convertedMillis;
        }

        /// <summary>
        /// Counts the leap years within a given amount of years, starting from the date of the given milliseconds.
        /// </summary>
        /// <param name="currentMillis">The starting milliseconds to count from.</param>
        /// <param name="years">The amount of years to count by.</param>
        /// <returns>An amount of leap years from the given milliseconds and years.</returns>
        public static int CalculateLeapYears(long currentMillis, int years)
        {
            //Counts leap year
            int leapYears = 0;
            var dateTime = Utils.ConvertMilliToDate(currentMillis);

            // After February, the current year's leap day has already passed, so counting starts
            // at the following year.
            for (int i = dateTime.Month > 2 ? 1 : 0; i < years; i++)
            {
                var year = dateTime.Year + i;
                if(year % 4 == 0)
                    leapYears += 1;
            }
            return leapYears;
        }

        /// <summary>
        /// Combines processor ID, motherboard serial number and machine name, so renaming the
        /// machine or replacing either part yields a different ID.
        /// </summary>
        public static string GetMachineId()
        {
            var id = new DeviceIdBuilder()
                .AddProcessorId()
                .AddMotherboardSerialNumber()
                .AddMachineName();

            return id.ToString();
        }
    }
}
