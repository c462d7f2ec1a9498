/*
 * Appends timestamped error lines to error_log.dat in the save directory, creating the directory
 * when needed. Each timestamp comes from the API's current Unix time call, which blocks until it
 * returns.
 */
using EcuSimulator.API;
using System;
using System.IO;

namespace EcuSimulator.Utilities
{
    public class ErrorLog
    {
        public static readonly String ErrorLogFile = Utils.SaveDirectory + "error_log.dat";

        public static void LogError(String error)
        {
            long time = ApiClient.GetCurrentUnixTime().Result;
            Directory.CreateDirectory(Path.GetDirectoryName(ErrorLogFile));
            using (StreamWriter writer = new StreamWriter(ErrorLogFile, File.Exists(ErrorLogFile)))
            {
                writer.WriteLine(time.ToString()+": " + error);
            }
        }
    }
}
