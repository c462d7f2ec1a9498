/*
 * Sends a firmware image over the serial port as a chain of acknowledged writes, then asks the
 * device to run it and reports the outcome. StartThread runs RunUpdate on a new thread; RunUpdate
 * wraps UpdateFirmware and afterwards closes the port and stops the given receive thread. Each
 * step writes bytes and then waits in WaitForAck for the receive thread to flag an acknowledge in
 * its shared buffer. The image goes out in 256-byte packets at rising addresses, followed by one
 * shorter tail packet. Progress and the update callback report how far the tail has gone. With
 * debugging set, the transfer steps write hex text to a log file instead of the port.
 */
using EcuSimulator.Utilities;
using System;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Windows;

namespace EcuSimulator.Threads
{
    class FirmwareUpdateThread
    {
        /// <summary>
        /// Run on the window's dispatcher each time Progress changes, from the 50 mark on. The
        /// complete delegate receives the final pass or fail.
        /// </summary>
        public delegate void ProgressUpdate();
        public delegate void ProgressComplete(bool result);

        /// <summary>
        /// Set to 50 after the full packets and raised by 17 twice during the tail packet, then set
        /// to 100 once the tail is acked, so it reads 50, 67, 84, then 100. An image with no tail
        /// goes straight to 100 without an update callback.
        /// </summary>
        public int Progress { get; set; }

        private ProgressUpdate updateCallback;
        private ProgressComplete completeCallback;
        private Window context = null;
        private SerialPort port = null;
        private ReceiveDataThread receiveDataHandler = null;
        private byte[] firmwareData;
        private Thread updateThread = null;
        /// <summary>
        /// When true, each transfer step writes hex text to the log instead of the port, and
        /// WaitForAck returns true at once.
        /// </summary>
        private bool debugging = false;

        public FirmwareUpdateThread(SerialPort port, ReceiveDataThread receiveDataHandler, byte[] firmwareData, Window context)
        {
            this.port = port;
            this.receiveDataHandler = receiveDataHandler;
            this.firmwareData = firmwareData;
            this.context = context;
            Progress = 0;
        }

        public void StartThread()
        {
            if (updateThread != null && updateThread.IsAlive) updateThread.Abort();
            updateThread = new Thread(new ThreadStart(RunUpdate));
            updateThread.Start();
        }

        public void StopThread()
        {
            if (updateThread != null && updateThread.IsAlive) updateThread.Abort();
            // The abort is rethrown past RunUpdate's catch and skips its release, so the port is
            // closed and the receive thread stopped here. A restart by StartThread keeps them.
            port.Close();
            receiveDataHandler.Stop();
            firmwareData = null;
        }

        /// <summary>
        /// Either callback may stay null, because every use checks for null first.
        /// </summary>
        public void SetCallbacks(ProgressUpdate updateCallback, ProgressComplete completeCallback)
        {
            this.updateCallback = updateCallback;
            this.completeCallback = completeCallback;
        }
        /// <summary>
        /// An exception from the transfer is only logged. The port and the receive thread are
        /// released afterwards in both cases, so a new update needs them reopened and restarted.
        /// </summary>
        private void RunUpdate()
        {
            try
            {
                UpdateFirmware();
            }
            catch(Exception e)
            {
                System.Diagnostics.Debug.WriteLine(e.Message, "\n" + e.StackTrace);
            }
            port.Close();
            receiveDataHandler.Stop();
        }
        private void UpdateFirmware()
        {
            // The log is opened on every run at the same path and overwritten. It is written to
            // only while debugging.
            using (StreamWriter writer = new StreamWriter(Utils.SaveDirectory + "log.txt"))
            {
                bool updateResult = false;
                int progressStep = 17;
                // Start address of the first packet. It grows by 0x100 after each full packet's
                // address is written, so the tail lands right after the last full packet.
                uint address = 0x8000000;
                byte[] writeDataCmd = { 0x31, 0xce };
                byte[] WriteMemAddr = new byte[5];
                byte[] writeData = new byte[256];
                // Length byte for a full packet. The tail sends remainder - 1 in its place.
                byte[] dataToWrite = { 0xff };
                byte byte0, byte1, byte2, byte3;
                int indx = 0;
                int numOfFullPackets = 0;
                int remainder = 0;
                // True while every full packet so far was acked, so an image with no full packet
                // goes straight on to its tail.
                bool allDataSent = true;
                int dataLen = firmwareData.Length;

                // An empty image is not transferred; a message box is shown instead, and the run
                // step below is still sent.
                if (dataLen > 0)
                {
                    //Send Command
                    if (debugging) writer.WriteLine("7F"); else port.Write(new byte[] { 0x7f }, 0, 1);
                    if (WaitForAck())
                    {
                        if (EraseBankOne(writer))
                        {
                            // For a 600-byte image this gives two full packets, at 0x8000000 and
                            // 0x8000100, and an 88-byte tail at 0x8000200.
                            numOfFullPackets = dataLen / 256;
                            remainder = dataLen % 256;
                            byte checksum = 0x00;
                            byte[] byteChecksum = new byte[1];
                            for (int packet = 0; packet < numOfFullPackets; packet++)
                            {
                                allDataSent = false;
                                indx = 0;
                                // The checksum is the XOR of all 256 data bytes, then XORed with
                                // the length byte 0xff, so it covers both.
                                checksum = 0x00;
                                for (int j = packet * 256; j < 256 + packet * 256; j++)
                                {
                                    checksum ^= firmwareData[j];
                                    writeData[indx++] = firmwareData[j];
                                }
                                checksum ^= 0xff;
                                byteChecksum[0] = checksum;
                                if (debugging) writer.WriteLine(Utils.ByteArrayToHexStr(writeDataCmd)); else port.Write(writeDataCmd, 0, writeDataCmd.Length);
                                if (WaitForAck())
                                {
                                    System.Diagnostics.Debug.WriteLine("Stage One Completed");
                                    //account for endian-ness
                                    byte0 = (byte)((address >> 0) & 0xFF);
                                    byte1 = (byte)((address >> 8) & 0xFF);
                                    byte2 = (byte)((address >> 16) & 0xFF);
                                    byte3 = (byte)((address >> 24) & 0xFF);

                                    WriteMemAddr[0] = byte3;
                                    WriteMemAddr[1] = byte2;
                                    WriteMemAddr[2] = byte1;
                                    WriteMemAddr[3] = byte0;

                                    //calculate checksum
                                    byte byteCs = 0x00;
                                    for (int i = 0; i < 4; i++)
                                        byteCs ^= WriteMemAddr[i];

                                    //stuff into data
                                    WriteMemAddr[4] = byteCs;
                                    if (debugging) writer.WriteLine(Utils.ByteArrayToHexStr(WriteMemAddr)); else port.Write(WriteMemAddr, 0, WriteMemAddr.Length);
                                    // Advanced as soon as the address is written, before its ack
                                    // is known.
                                    address += 0x100;
                                    if (WaitForAck())
                                    {
                                        System.Diagnostics.Debug.WriteLine("Stage Two Completed");
                                        //Send Size Data Sent, this should be 0xff to complete 256 bytes
                                        //write the length of payload and data
                                        if (debugging)
                                        {
                                            writer.WriteLine(Utils.ByteArrayToHexStr(dataToWrite));
                                            writer.WriteLine(Utils.ByteArrayToHexStr(writeData));
                                            writer.WriteLine(Utils.ByteArrayToHexStr(byteChecksum));
                                        }
                                        else
                                        {
                                            port.Write(dataToWrite, 0, dataToWrite.Length);
                                            port.Write(writeData, 0, writeData.Length);
                                            port.Write(byteChecksum, 0, byteChecksum.Length);
                                        }
                                        
                                        //wait for status check to finish
                                        if (WaitForAck())
                                        {
                                            System.Diagnostics.Debug.WriteLine("Stage Three Completed");
                                            allDataSent = true;
                                        }
                                        else
                                        {
                                            // A missed ack at any stage leaves allDataSent false
                                            // and stops the loop. No tail is sent then, and
                                            // updateResult stays false.
                                            break;
                                        }
                                    }
                                    else
                                    {
                                        break;
                                    }
                                }
                                else
                                {
                                    break;
                                }
                            }

                            // An image that is an exact multiple of 256 bytes has no tail packet
                            // and is reported complete here once all its packets were acked.
                            if (remainder == 0 && allDataSent)
                            {
                                Progress = 100;
                                updateResult = true;
                                //finished update
                            }
                            else if (allDataSent)
                            {
                                Progress = 50;
                                context.Dispatcher.Invoke(() => {
                                    if (updateCallback != null)
                                        updateCallback();
                                });
                                // Each progress report is followed by a 500 ms pause before the
                                // next write.
                                Thread.Sleep(500);

                                indx = 0;
                                checksum = 0x00;
                                byte[] packetData = new byte[remainder];
                                for (int k = (numOfFullPackets * 256); k < (numOfFullPackets * 256) + remainder; k++)
                                {
                                    checksum ^= firmwareData[k];
                                    packetData[indx++] = firmwareData[k];
                                }

                                // The tail's length byte is remainder - 1, and it is folded into
                                // the checksum the same way 0xff is for full packets. An 88-byte
                                // tail sends length byte 87.
                                checksum ^= (byte)(((remainder - 1) & 0xFF));
                                byteChecksum[0] = checksum;
                                if (debugging) writer.WriteLine(Utils.ByteArrayToHexStr(writeDataCmd)); else port.Write(writeDataCmd, 0, writeDataCmd.Length);
                                if (WaitForAck())
                                {
                                    Progress += progressStep;
                                    context.Dispatcher.Invoke(() => {
                                        if (updateCallback != null)
                                            updateCallback();
                                    });
                                    Thread.Sleep(500);
                                    System.Diagnostics.Debug.WriteLine("Stage Four Completed");
                                    //account for endian-ness
                                    byte0 = (byte)((address >> 0) & 0xFF);
                                    byte1 = (byte)((address >> 8) & 0xFF);
                                    byte2 = (byte)((address >> 16) & 0xFF);
                                    byte3 = (byte)((address >> 24) & 0xFF);
                                    WriteMemAddr[0] = byte3;
                                    WriteMemAddr[1] = byte2;
                                    WriteMemAddr[2] = byte1;
                                    WriteMemAddr[3] = byte0;

                                    //calculate checksum
                                    byte byteCs = 0x00;
                                    for (int i = 0; i < 4; i++)
                                        byteCs ^= WriteMemAddr[i];

                                    //stuff into data
                                    WriteMemAddr[4] = byteCs;

                                    if (debugging) writer.WriteLine(Utils.ByteArrayToHexStr(WriteMemAddr)); else port.Write(WriteMemAddr, 0, WriteMemAddr.Length);

                                    if (WaitForAck())
                                    {
                                        Progress += progressStep;
                                        context.Dispatcher.Invoke(() => {
                                            if (updateCallback != null)
                                                updateCallback();
                                        });
                                        Thread.Sleep(500);
                                        System.Diagnostics.Debug.WriteLine("Stage Five Completed");

                                        dataToWrite = new byte[1];
                                        dataToWrite[0] = (byte)(remainder - 1);
                                        //write the length of payload and data
                                        if (debugging)
                                        {
                                            writer.WriteLine(Utils.ByteArrayToHexStr(dataToWrite));
                                            writer.WriteLine(Utils.ByteArrayToHexStr(packetData));
                                            writer.WriteLine(Utils.ByteArrayToHexStr(byteChecksum));
                                        }
                                        else
                                        {
                                            port.Write(dataToWrite, 0, dataToWrite.Length);
                                            port.Write(packetData, 0, packetData.Length);
                                            port.Write(byteChecksum, 0, byteChecksum.Length);
                                        }

                                        //wait for status check to finish
                                        if (WaitForAck())
                                        {
                                            Progress = 100;
                                            context.Dispatcher.Invoke(() => {
                                                if (updateCallback != null)
                                                    updateCallback();
                                            });
                                            Thread.Sleep(500);
                                            System.Diagnostics.Debug.WriteLine("Stage Six Completed");
                                        }
                                        // Progress reaches 100 only when the final data ack
                                        // arrives. A missed address or data ack therefore leaves
                                        // updateResult false.
                                        if (Progress >= 100) updateResult = true;
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    MessageBox.Show("Unable to update Hardware.");
                }
                // After a 1.5 s pause the run step is sent, whether or not the transfer succeeded.
                // An exception thrown earlier skips both this step and the complete callback.
                System.Threading.Thread.Sleep(1500);
                RunUserFirmware(writer);
                if (completeCallback != null)
                {
                    // The result reaches the window through its dispatcher. Control then returns
                    // to RunUpdate, which closes the port.
                    context.Dispatcher.Invoke(() => {
                        completeCallback(updateResult);
                    });
                    
                }
            }
        }

        /// <summary>
        /// Sends a two-byte command and, once it is acked, the erase request. Returns true only
        /// when both acks arrive, and sends nothing more after a missed first ack.
        /// </summary>
        private bool EraseBankOne(StreamWriter writer)
        {
            bool result = false;
            
            byte[] data = { 0x44, 0xbb };
            byte[] EraseBankOneCmd = { 0xff, 0xfe, 0x01 };

            if (debugging) writer.WriteLine(Utils.ByteArrayToHexStr(data)); else port.Write(data, 0, data.Length);
            result = WaitForAck();

            if (result)
            {
                //Has the erase command
                if (debugging) writer.WriteLine(Utils.ByteArrayToHexStr(EraseBankOneCmd)); else port.Write(EraseBankOneCmd, 0, EraseBankOneCmd.Length);
                result = WaitForAck();

                System.Diagnostics.Debug.WriteLine("Bank One Erased: " + result.ToString());
            }

            return result;
        }

        /// <summary>
        /// Polls the shared receive buffer every 100 ms for up to 30 polls, about three seconds.
        /// Only a Complete flag ends the wait early; a NACK keeps it polling until the timeout. On
        /// success the buffer is cleared, so the next wait needs a fresh ack.
        /// </summary>
        private bool WaitForAck()
        {
            if (!debugging)
            {
                bool result = false;
                for (int i = 0; i < 30; i++)
                {
                    Thread.Sleep(100);
                    if (receiveDataHandler.MainBuffer.CommandComplete == BufferHandler.PackageResult.Complete)
                    {
                        receiveDataHandler.ClearBuffer();
                        result = true;
                        break;
                    }
                }

                return result;
            }
            else return true;
        }

        /// <summary>
        /// Sends a two-byte command and, if it is acked, a five-byte follow-up. Without an ack it
        /// writes the reset string instead and waits 250 ms. Unlike the transfer steps, it writes
        /// to the port even while debugging.
        /// </summary>
        private bool RunUserFirmware(StreamWriter writer)
        {
            bool result = false;
            
            byte[] data = { 0x21, 0xde };
            byte[] RunUserFWCmd = { 0x08, 0x00, 0x00, 0x00, 0x08 };

            port.Write(data, 0, data.Length);

            if (WaitForAck())
            {
                result = true;
                port.Write(RunUserFWCmd, 0, RunUserFWCmd.Length);
            }
            else
            {
                byte[] mcuResetCmd = System.Text.Encoding.UTF8.GetBytes("$$$at+mcurst\r");
                port.Write(mcuResetCmd, 0, mcuResetCmd.Length);
                Thread.Sleep(250);
            }
            return result;
        }
    }
}
