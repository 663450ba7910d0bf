/*
 * Loads a text list of devices into Lists as DeviceInfo entries, then writes per-device results
 * back into that same file. Each non-blank line gives an IPv4 address and an optional serial,
 * separated by spaces or tabs. OpenTxtFile must run first, since it stores the path in FileName,
 * which both save methods reuse. Each entry keeps Line, its count among non-blank lines, and the
 * save methods recount lines the same way to find the one to rewrite.
 */
using FirmwareUpdater.Models;

using STMTCPClient.Language;

using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace TFTPClientApp
{
    public class TTextHelper
    {
        public List<DeviceInfo> Lists = new List<DeviceInfo>();
        public int FirstRow = 0;
        public int FirstColumn = 0;

        /// <summary>
        /// Set by ReadTxtFile and read by both save methods; it is empty until a file has been
        /// read.
        /// </summary>
        private string FileName = "";

        // Method to check if a string is a valid IPv4 address
        public static bool IsValidIPv4(string ipString)
        {
            if (string.IsNullOrWhiteSpace(ipString))
                return false;

            var tokens = ipString.Split('.');

            // There should be exactly 4 segments
            if (tokens.Length != 4)
                return false;

            foreach (var token in tokens)
            {
                // Each segment should have 1 to 3 characters
                if (token.Length == 0 || token.Length > 3)
                    return false;

                // Leading zeros are not valid (e.g., "01" or "007" should not be valid)
                if (token.Length > 1 && token[0] == '0')
                    return false;

                // Check if all characters are numeric
                foreach (char c in token)
                {
                    if (!char.IsDigit(c))
                        return false;
                }

                // Parse and check the numeric value
                if (!int.TryParse(token, out int segmentValue) || segmentValue < 0 || segmentValue > 255)
                    return false;
            }

            // Additional validation: try to parse as IPAddress to catch other edge cases
            if (IPAddress.TryParse(ipString, out IPAddress ipAddress))
            {
                // Ensure it's an IPv4 address, not IPv6
                return ipAddress.AddressFamily == AddressFamily.InterNetwork;
            }

            // Reached only when every segment passes but IPAddress.TryParse fails, so the segment
            // checks decide the result.
            return true;
        }

        /// <summary>
        /// Any string of six or more characters passes, whatever its content: "ABCDEF" passes and
        /// "12345" fails.
        /// </summary>
        private static bool CheckSerial(string serial)
        {
            if (!string.IsNullOrEmpty(serial))
            {
                if (serial.Length >= 6)
                {
                    return true;
                }
            }
            return false;
        }

        private void ReadTxtFile(string filename)
        {
            Lists.Clear();

            int i = 0;
            int m = 0;
            FileName = filename;
            // ReadLines reads lazily, so file errors surface during this loop and are caught in
            // OpenTxtFile.
            foreach (string line in File.ReadLines(FileName))
            {
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                // Split the line by spaces and/or tabs
                string[] tokens = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (tokens.Length == 0)
                {
                    continue;
                }

                DeviceInfo deviceInfo = new DeviceInfo();
                deviceInfo.Firmware.FileSerialNumber = "";

                // m advances before the IP is checked, so rejected lines still count. This keeps
                // Line aligned with the save methods, which count non-blank lines the same way.
                m++;

                // After SaveBackTxtFile prefixes "OK", the first token is "OK" rather than an IP,
                // so rereading that line adds no entry.
                if (tokens.Length >= 1)
                {
                    if (!string.IsNullOrEmpty(tokens[0]))
                    {
                        string ip = tokens[0];
                        if (IsValidIPv4(ip))
                        {
                            deviceInfo.IPAddress = ip;
                        }
                    }

                }
                if (tokens.Length >= 2)
                {
                    if (!string.IsNullOrEmpty(tokens[1]))
                    {
                        string serial = tokens[1];
                        if (CheckSerial(serial))
                        {
                            deviceInfo.HasFileSerial = true;
                            deviceInfo.Firmware.FileSerialNumber = serial;
                        }
                    }

                }

                // Lines without a valid first-token IP are dropped, even if they hold a valid
                // serial.
                if (!string.IsNullOrEmpty(deviceInfo.IPAddress))
                {
                    deviceInfo.Index = i;
                    deviceInfo.Line = m;
                    Lists.Add(deviceInfo);
                    i++;
                }
            }
        }

        public bool OpenTxtFile(string filename, out string err)
        {
            err = "";
            // The comparison is case-sensitive, so "list.TXT" is rejected.
            if (Path.GetExtension(filename) != ".txt")
            {
                err = LanguageHelper.SysLang.Err_File_NotText;
                return false;
            }

            try
            {
                ReadTxtFile(filename);

                // A readable file with no valid devices still counts as failure, with its own
                // message.
                if (Lists.Count <= 0)
                    err = LanguageHelper.SysLang.Err_File_NoList;

                return Lists.Count > 0;
            }
            catch (Exception ee)
            {
                err = ee.Message;
                return false;
            }
        }

        public void SaveBackTxtFile(DeviceInfo device)
        {
            // The list is emptied here, so OpenTxtFile must be called again to reload entries.
            Lists.Clear();
            int i = 0;
            int m = 0;

            if (device == null)
                return;
            string[] lines = File.ReadAllLines(FileName);
            foreach (string line in lines)
            {
                i++;
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                // Split the line by spaces and/or tabs
                string[] tokens = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (tokens.Length == 0)
                {
                    continue;
                }

                m++;
                if (m == device.Line)
                {
                    // A Result of 1 prefixes "OK ", and any other value prefixes only a space,
                    // which splitting later ignores.
                    var param = (device.Result == 1) ? "OK" : "";
                    lines[i - 1] = param + " " + line;
                    // Only the first match is changed, but the whole file is rewritten even if
                    // nothing matched.
                    break;
                }
            }
            File.WriteAllLines(FileName, lines);
        }

        public void SaveSerialTxtFile(DeviceInfo device)
        {
            Lists.Clear();
            int i = 0;
            int m = 0;

            if (device == null)
                return;

            // Devices whose serial came from the file are left unchanged.
            if (device.HasFileSerial)
                return;

            string[] lines = File.ReadAllLines(FileName);
            foreach (string line in lines)
            {
                i++;
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                // Split the line by spaces and/or tabs
                string[] tokens = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (tokens.Length == 0)
                {
                    continue;
                }

                m++;
                if (m == device.Line)
                {
                    // For a line holding only an IP, the appended serial becomes its second token,
                    // so a later read loads it as the file serial if it has at least six
                    // characters.
                    lines[i - 1] = line + " " + device.Firmware.DeviceSerialNumber;
                    break;
                }
            }
            File.WriteAllLines(FileName, lines);
        }
    }
}
