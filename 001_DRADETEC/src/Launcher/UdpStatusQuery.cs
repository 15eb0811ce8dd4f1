/*
 * Holds two separate launcher helpers. UdpStatusQuery sends one UDP status request from its
 * constructor, and ReceiveStatus reads the single reply and parses it by its type letter into a
 * string dictionary. The constructor creates the socket and records the start time, so it must run
 * first. Both methods swallow errors and print them only when debugging is on, so a failure shows
 * up as an empty or partial dictionary. HardwareIdentifier builds text reports from WMI queries
 * and reads the serial number of the current volume.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Management;
using App.Strings;

namespace Launcher
{
    class UdpStatusQuery
    {
        private IPAddress IP;
        private IPEndPoint EndP;
        private Socket Connection;
        private string Host;
        private UInt16 Port;
        private bool DEBUGGING;

        private DateTime StartTime;
        private DateTime EndTime;

        /// <summary>
        /// Kept between calls. With ignoreOldResults false, new entries are added to the old ones,
        /// and Add throws on a repeated key; the catch swallows that throw and parsing stops there.
        /// </summary>
        private Dictionary<string, string> QResults;

        /// <summary>
        /// Send a status query to the server
        /// </summary>
        /// <param name="host">Enter host</param>
        /// <param name="port">Enter port</param>
        /// <param name="header">Type of Query</param>
        public UdpStatusQuery(string host, UInt16 port, char header, bool DEBUGGING = false)
        {
            QResults = new Dictionary<string, string>();

            MemoryStream DATA_OUTPUT = new MemoryStream();
            BinaryWriter QUERY = new BinaryWriter(DATA_OUTPUT);

            try
            {
                // IPAddress.Parse throws on a host name, which sends control to the outer catch
                // and leaves Connection null. A later ReceiveStatus then fails inside its own try.
                IP = new IPAddress(IPAddress.Parse(host).GetAddressBytes());
                EndP = new IPEndPoint(IP, port);
                Connection = new Socket(EndP.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
                // These timeouts make a silent server cause ReceiveFrom to throw after about five
                // seconds instead of blocking forever.
                Connection.SendTimeout = 5000;
                Connection.ReceiveTimeout = 5000;
                
                this.Host = host;
                this.Port = port;
                this.DEBUGGING = DEBUGGING;

                if (DEBUGGING)
                {
                    Console.Write(string.Concat(StringPool.GetString57(), host, StringPool.GetString48(), port.ToString(), Environment.NewLine));
                }

                try
                {
                    using (DATA_OUTPUT)
                    {
                        using (QUERY)
                        {
                            // The host must be a dotted IPv4 quad. With fewer than four parts, an
                            // index below throws into the inner catch and nothing is sent.
                            string[] OCTETS = Host.Split('.');

                            //start
                            QUERY.Write(StringPool.GetString58().ToCharArray());
                            QUERY.Write(Convert.ToByte(Convert.ToInt16(OCTETS[0])));
                            QUERY.Write(Convert.ToByte(Convert.ToInt16(OCTETS[1])));
                            QUERY.Write(Convert.ToByte(Convert.ToInt16(OCTETS[2])));
                            QUERY.Write(Convert.ToByte(Convert.ToInt16(OCTETS[3])));
                            QUERY.Write(Port);
                            //end

                            QUERY.Write(header);

                            //debug
                            if (DEBUGGING)
                            {
                                Console.Write(string.Concat(StringPool.GetString59(), header.ToString(), StringPool.GetString60(), Environment.NewLine));
                            }

                            StartTime = DateTime.Now;
                            
                        }
                    }

                    // MemoryStream.ToArray still works after the using blocks have disposed the
                    // stream. The whole request goes out as one datagram.
                    Connection.SendTo(DATA_OUTPUT.ToArray(), EndP);
                }
                catch (Exception e)
                {
                    if (DEBUGGING)
                    {
                        Console.Write(StringPool.GetString61(), e);
                    }
                }
            }
            catch (Exception e)
            {
                if (DEBUGGING)
                {
                    Console.Write(StringPool.GetString62(), e);
                }
            }
        }

        /// <summary>
        /// Grab results as a dictionary
        /// </summary>
        /// <param name="ignoreOldResults">Should old results be cleared before gathering new?</param>
        public Dictionary<string, string> ReceiveStatus(bool ignoreOldResults = true)
        {
            try
            {
                IP = new IPAddress(IPAddress.Parse(Host).GetAddressBytes());
                EndP = new IPEndPoint(IP, Port);
                EndPoint Remote = EndP;
                // The buffer is zero-filled past the received bytes, so reads beyond the reply
                // return zeros instead of reaching end of stream.
                byte[] RECEIVE_DATA = new byte[2048];
                Connection.ReceiveFrom(RECEIVE_DATA, ref Remote);
                // The socket closes after one datagram, so each instance serves exactly one
                // request and reply. A second call fails inside the try.
                Connection.Close();

                EndTime = DateTime.Now;

                if (ignoreOldResults)
                {
                    QResults.Clear();
                }

                // This is the elapsed time from the send, in whole milliseconds; a reply 45.8 ms
                // later gives "45". Only the 'p' case stores it.
                var MS = ((long)EndTime.Subtract(StartTime).TotalMilliseconds).ToString();

                MemoryStream DATA_INPUT = new MemoryStream(RECEIVE_DATA);
                BinaryReader READER = new BinaryReader(DATA_INPUT);

                using (DATA_INPUT)
                {
                    using (READER)
                    {
                        // Skips the first 10 bytes and reads the next character as the type
                        // letter. A letter with no case below adds nothing.
                        READER.ReadBytes(10);
                        Char XHeader = READER.ReadChar();

                        switch (XHeader)
                        {
                            // A byte, two 16-bit values, and then three strings, each preceded by
                            // a 32-bit length.
                            case 'i':
                                QResults.Add(StringPool.GetString63(), Convert.ToString(READER.ReadByte()));
                                QResults.Add(StringPool.GetString64(), Convert.ToString(READER.ReadInt16()));
                                QResults.Add(StringPool.GetString65(), Convert.ToString(READER.ReadInt16()));
                                QResults.Add(StringPool.GetString66(), new string(READER.ReadChars(READER.ReadInt32())));
                                QResults.Add(StringPool.GetString67(), new string(READER.ReadChars(READER.ReadInt32())));
                                QResults.Add(StringPool.GetString68(), new string(READER.ReadChars(READER.ReadInt32())));

                                break;
                            // A 16-bit pair count, then pairs of key and value strings, each with
                            // a one-byte length, so no string exceeds 255 characters.
                            case 'r':

                                for (int i = 0, MAX = READER.ReadInt16(); i < MAX; i++)
                                {
                                    QResults.Add(new string(READER.ReadChars(READER.ReadByte())), new string(READER.ReadChars(READER.ReadByte())));
                                }

                                break;
                            case 'c':

                                for (int i = 0, MAX = READER.ReadInt16(); i < MAX; i++)
                                {
                                    QResults.Add(new string(READER.ReadChars(READER.ReadByte())), Convert.ToString(READER.ReadInt32()));
                                }

                                break;
                            // Each entry is a one-byte id, a string with a one-byte length and two
                            // 32-bit integers. They are stored under three keys made from the id
                            // text plus pooled suffixes, so a repeated id throws on Add.
                            case 'd':

                                for (int i = 0, MAX = READER.ReadInt16(); i < MAX; i++)
                                {
                                    string PLAYER_ID = Convert.ToString(READER.ReadByte());

                                    QResults.Add(PLAYER_ID + StringPool.GetString69(), new string(READER.ReadChars(READER.ReadByte())));
                                    QResults.Add(PLAYER_ID + StringPool.GetString70(), Convert.ToString(READER.ReadInt32()));
                                    QResults.Add(PLAYER_ID + StringPool.GetString71(), Convert.ToString(READER.ReadInt32()));
                                }

                                break;
                            case 'p':

                                QResults.Add(StringPool.GetString72(), MS);

                                break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (DEBUGGING)
                {
                    Console.Write(StringPool.GetString73(), e);
                }
            }
            finally
            {
                Connection?.Close();
            }
            // Returned even after an error, and may be empty or hold only the entries parsed
            // before the failure.
            return QResults;
        }
    }

    /// <summary>
    /// Each report method runs one WMI query and appends a block of labelled lines per result to a
    /// pooled header. If the query returns nothing, only the header comes back.
    /// </summary>
    class HardwareIdentifier
    {
        [DllImport("kernel32.dll", EntryPoint = "GetVolumeInformation", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool GetVolumeInformation(string RootPathName, StringBuilder VolumeNameBuffer, uint VolumeNameSize, out uint VolumeSerialNumber, out uint MaximumComponentLength, out uint FileSystemFlags, StringBuilder FileSystemNameBuffer, uint nFileSystemNameSize);

        public static string GetDriveInfo()
        {
            var ret = StringPool.GetString74();

            using var searcher = new ManagementObjectSearcher(StringPool.GetString75());
            using var results = searcher.Get();
            foreach (ManagementObject obj in results)
            {
                var name = obj[StringPool.GetString76()]?.ToString() ?? StringPool.GetString77();
                var driver = obj[StringPool.GetString78()]?.ToString() ?? StringPool.GetString79();
                // Integer division truncates to whole gibibytes: 8,589,934,592 bytes gives 8 and
                // 1,073,741,823 gives 0. A null property converts to 0.
                var vram = ((Convert.ToUInt64(obj[StringPool.GetString80()]) / 1024 / 1024 / 1024)).ToString() + StringPool.GetString81();

                ret += StringPool.GetString82() + name + StringPool.GetString5();
                ret += StringPool.GetString83() + driver + StringPool.GetString5();
                ret += StringPool.GetString84() + vram + StringPool.GetString85();
            }

            return ret;
        }

        public static string GetDriveSerial(bool onlyName = false)
        {
            var ret = StringPool.GetString86();

            using var searcher = new ManagementObjectSearcher(StringPool.GetString87());
            using var results = searcher.Get();
            foreach (ManagementObject obj in results)
            {
                var name = obj[StringPool.GetString88()]?.ToString() ?? StringPool.GetString77();
                var driver = obj[StringPool.GetString78()]?.ToString()?.Trim() ?? StringPool.GetString79();

                if (onlyName)
                {
                    // Returns the trimmed value of the first result at once. If the query returns
                    // nothing, the loop never runs and only the header is returned.
                    return driver;
                }

                var vram = ((Convert.ToUInt64(obj[StringPool.GetString89()]) / 1024 / 1024 / 1024)).ToString() + StringPool.GetString81();

                ret += StringPool.GetString90() + name + StringPool.GetString5();
                ret += StringPool.GetString83() + driver + StringPool.GetString5();
                ret += StringPool.GetString91() + vram + StringPool.GetString85();
            }

            return ret;
        }

        public static string GetDeviceIds()
        {
            var ret = StringPool.GetString92();

            using var searcher = new ManagementObjectSearcher(StringPool.GetString93());
            using var results = searcher.Get();
            foreach (ManagementObject obj in results)
            {
                var name = obj[StringPool.GetString94()]?.ToString() ?? StringPool.GetString77();
                var driver = (obj[StringPool.GetString95()]?.ToString() ?? StringPool.GetString79()).Split('\\').Last().Replace(StringPool.GetString50(), StringPool.GetString1());

                ret += StringPool.GetString90() + name + StringPool.GetString5();
                ret += StringPool.GetString96() + driver + StringPool.GetString85();
            }

            return ret;
        }

        public static string GetSystemInfo()
        {
            var ret = StringPool.GetString97();

            using var searcher = new ManagementObjectSearcher(StringPool.GetString98());
            using var results = searcher.Get();
            foreach (ManagementObject obj in results)
            {
                var name = obj[StringPool.GetString94()]?.ToString() ?? StringPool.GetString77();
                var driver = obj[StringPool.GetString99()]?.ToString() ?? StringPool.GetString79();

                ret += StringPool.GetString90() + name + StringPool.GetString5();
                ret += StringPool.GetString100() + driver + StringPool.GetString85();
            }

            return ret;
        }

        public static string GetVolumeSerialNumber()
        {
            try
            {
                uint dontcare;
                uint serialNum;
                StringBuilder sb1 = new StringBuilder(256);
                StringBuilder sb2 = new StringBuilder(256);

                // The root of the current directory selects the volume; C:\Games\App gives C:\.
                // The label, the file-system name and both unused outputs are discarded.
                if (GetVolumeInformation(Path.GetPathRoot(Directory.GetCurrentDirectory()), sb1, (uint)sb1.Capacity, out serialNum, out dontcare, out dontcare, sb2, (uint)sb2.Capacity))
                {
                    // On failure the Win32 error is thrown and then caught below, so the caller
                    // always gets a string, with the pooled fallback when the call fails.
                    return serialNum.ToString(StringPool.GetString101());
                }
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            }
            catch (Exception e)
            {
                DRADETEC.Global.WriteLine(StringPool.GetString102() + e.Message);
                return StringPool.GetString103();
            }
        }
    }
}
