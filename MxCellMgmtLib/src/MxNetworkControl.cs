/*
 * Tests whether a destination answers an ICMP echo sent from a named network interface's IPv4
 * address, using the Windows IP Helper API, and prints an interface's addressing. Host names go
 * through HostName2IP and interface names through GetInterfaceIpAddr; both strings are parsed and
 * handed to SendPing with a timeout. The nested Interop class creates one ICMP handle on first use
 * and caches it, along with the marshalled reply size, in static fields. In the ping and lookup
 * methods, failures are logged through the shared static logger and become false or an empty
 * string.
 */
using MxDeviceMgmtLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;

namespace MxCellMgmtLib
{
    public partial class MxNetworkControl
    {
        static Logger logger = new Logger();
        static class Interop
        {
            /// <summary>
            /// Created on first access by IcmpCreateFile and kept in icmpHandle, so later reads
            /// reuse that one handle.
            /// </summary>
            public static IntPtr IcmpHandle
            {
                get
                {
                    if (!icmpHandle.HasValue)
                    {
                        icmpHandle = IcmpCreateFile();
                    }
                    return icmpHandle.GetValueOrDefault();
                }
            }
            private static IntPtr? icmpHandle;

            [DllImport("Iphlpapi.dll", SetLastError = true)]
            static extern IntPtr IcmpCreateFile();

            [DllImport("Iphlpapi.dll", SetLastError = true)]
            static extern bool IcmpCloseHandle(IntPtr handle);

            /// <summary>
            /// The sequential layout follows the native IP_OPTION_INFORMATION: TTL, TOS, flags,
            /// options size and options pointer, in that order. Reordering the fields would make
            /// marshalling misread it.
            /// </summary>
            [StructLayout(LayoutKind.Sequential)]
            public struct Option
            {
                public byte Ttl;
                public readonly byte Tos;
                public byte Flags;
                public readonly byte OptionsSize;
                public readonly IntPtr OptionsData;
            }

            /// <summary>
            /// Marshal.SizeOf of Reply is computed once and cached, and it includes the embedded
            /// Option struct.
            /// </summary>
            public static int ReplyMarshalLength
            {
                get
                {
                    if (!_replyStructLength.HasValue)
                    {
                        _replyStructLength = Marshal.SizeOf(typeof(Reply));
                    }
                    return _replyStructLength.GetValueOrDefault();
                }
            }
            private static int? _replyStructLength;
            /// <summary>
            /// Follows the native ICMP_ECHO_REPLY layout, with Options embedded by value.
            /// </summary>
            [StructLayout(LayoutKind.Sequential)]
            public struct Reply
            {
                public readonly uint Address;
                public readonly int Status;
                public readonly int RoundTripTime;
                public readonly short DataSize;
                public readonly short Reserved;
                public readonly IntPtr DataPtr;
                public readonly Option Options;
            }
            /// <summary>
            /// SizeParamIndex = 7 names requestSize, zero-based parameter 7, as the element count
            /// of requestData.
            /// </summary>
            [DllImport("Iphlpapi.dll", SetLastError = true)]
            public static extern uint IcmpSendEcho2Ex(
                IntPtr icmpHandle,
                IntPtr Event,
                IntPtr apcroutine,
                IntPtr apccontext,
                uint sourceAddress,
                uint destinationAddress,
                [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 7)]Byte[] requestData,
                short requestSize,
                ref Option requestOptions,
                IntPtr replyBuffer,
                int replySize,
                int timeout
            );
        }
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern uint GetLastError();
        /// <summary>
        /// Returns true only when the reply's NativeCode is 1 and its managed Status is Success.
        /// When DNS fails or the interface has no IPv4 address, the ping is skipped without logging
        /// here, because those helpers log their own errors, and false is returned.
        /// </summary>
        public static bool GetInterfaceNetConnectionStatusByPing(string netInterface, string destination, int timeout)
        {
            //timeout : how long to wait for the ping response
            //return false if the destination can't be reached

            string destinationIpString = HostName2IP(destination);
            string sourceIpString = GetInterfaceIpAddr(netInterface);
            if (sourceIpString != "" && destinationIpString != "")
            {
                try
                {
                    // Parse throws FormatException for malformed strings; that lands in the catch
                    // below, which logs and falls through to false.
                    IPAddress ip = IPAddress.Parse(sourceIpString);
                    IPAddress dip = IPAddress.Parse(destinationIpString);

                    var reply = SendPing(ip, dip, timeout, pingData: null, requestOptions: null);

                    if (reply.NativeCode == 0x01 && reply.Status == System.Net.NetworkInformation.IPStatus.Success)
                    {
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    logger.LogEvent("GetInterfaceNetConnectionStatusByPing-{0}-{1} Ex:", netInterface, destination);
                    logger.LogEvent(string.Format("{0}", ex.Message.ToString()));
                }
            }
            return false;
        }

        /// <summary>
        /// Always waits 5000 ms, and it checks only the managed status. A source address that is
        /// empty or cannot be parsed makes Parse throw, and that exception is logged, so the
        /// method returns false.
        /// </summary>
        public static bool GetNetConnectionStatusByPing(string netInterface, string hostAddr)
        {
            var ipAddr = HostName2IP(hostAddr);
            // A failed lookup skips the ping without logging here, since HostName2IP has already
            // logged it.
            if (ipAddr != "")
            {
                try
                {

                    var sourceIp = GetInterfaceIpAddr(netInterface);

                    IPAddress ip = IPAddress.Parse(sourceIp);
                    IPAddress dip = IPAddress.Parse(ipAddr);

                    var reply = SendPing(ip, dip, 5000, pingData: null, requestOptions: null);

                    if (reply.Status == IPStatus.Success)
                    {
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    logger.LogEvent("GetNetConnectionStatusByPing-{0}-{1} Ex:", netInterface, hostAddr);
                    logger.LogEvent(ex.Message);
                }
            }
            return false;
        }

        public static bool GetInterfaceConnectState(string modemInterface)
        {
            NetworkInterface[] networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
            var matchingNics = from nic in networkInterfaces where nic.Name == modemInterface select nic;
            NetworkInterface matchObj = matchingNics.FirstOrDefault();

            return false;
        }

        /// <summary>
        /// Matches the interface by exact Name. If several IPv4 unicast addresses exist, the loop
        /// keeps the last one; with none, an empty string returns without logging. An unknown name
        /// leaves matchObj null, so GetIPProperties throws, which is logged and also gives an empty
        /// string.
        /// </summary>
        public static string GetInterfaceIpAddr(string targetInterface)
        {
            try
            {
                string IP4Address = string.Empty;
                NetworkInterface[] networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
                var matchingNics = from nic in networkInterfaces where nic.Name == targetInterface select nic;
                NetworkInterface matchObj = matchingNics.FirstOrDefault();
                IPInterfaceProperties modemIpProperties = matchObj.GetIPProperties();
                UnicastIPAddressInformationCollection ipAddrCollection = modemIpProperties.UnicastAddresses;

                if (ipAddrCollection != null)
                {
                    foreach (UnicastIPAddressInformation ip in ipAddrCollection)
                    {
                        if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            IP4Address = ip.Address.ToString();
                        }
                    }
                }

                return IP4Address;
            }
            catch (Exception e)
            {
                logger.LogEvent(string.Format("GetInterfaceIpAddr-{0} Ex: {1}", targetInterface, e.Message.ToString()));
            }

            return string.Empty;
        }

        /// <summary>
        /// Has no exception handling, so an unknown interface name throws NullReferenceException at
        /// matchObj.Name to the caller. Like GetInterfaceIpAddr, it keeps the last IPv4 address,
        /// and it also keeps the last IPv4 gateway.
        /// </summary>
        public static void ShowNetInterfaceInfo(string modemInterface)
        {
            string nwName, nwDescription = "";
            string nwUnicastIp = "";
            string nwIPv4Mask = "";
            string nwIPv4Gateway = "";
            string nwDnservers = "";

            NetworkInterface[] networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
            var matchingNics = from nic in networkInterfaces where nic.Name == modemInterface select nic;
            NetworkInterface matchObj = matchingNics.FirstOrDefault();

            nwName = matchObj.Name;
            nwDescription = matchObj.Description;

            IPInterfaceProperties modemIpProperties = matchObj.GetIPProperties();
            UnicastIPAddressInformationCollection ipAddrCollection = modemIpProperties.UnicastAddresses;
            if (ipAddrCollection != null)
            {
                foreach (UnicastIPAddressInformation ip in ipAddrCollection)
                {
                    if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        nwUnicastIp = ip.Address.ToString();
                        // The mask is read from the same unicast entry as the address, so the
                        // printed pair always belongs together.
                        nwIPv4Mask = ip.IPv4Mask.ToString();
                    }
                }
            }

            GatewayIPAddressInformationCollection gatawayCi = modemIpProperties.GatewayAddresses;
            // GatewayAddresses and DnsAddresses are checked only by Count; an empty collection
            // leaves the printed value empty.
            if (gatawayCi.Count > 0)
            {
                foreach (GatewayIPAddressInformation gatawayIp in gatawayCi)
                {
                    if (gatawayIp.Address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        nwIPv4Gateway = gatawayIp.Address.ToString();
                    }
                }
            }

            IPAddressCollection dnsAdd = modemIpProperties.DnsAddresses;
            if (dnsAdd.Count > 0)
            {
                foreach (IPAddress dns in dnsAdd)
                {
                    if (dns.AddressFamily == AddressFamily.InterNetwork)
                    {
                        nwDnservers += dns.ToString() + " ";
                    }
                }
            }
            Console.WriteLine("IFName ............. : {0}", nwName);
            Console.WriteLine("IP ................. : {0}", nwUnicastIp);
            Console.WriteLine("SubnetMask ......... : {0}", nwIPv4Mask);
            Console.WriteLine("Gateway ............ : {0}", nwIPv4Gateway);
            Console.WriteLine("DNS ................ : {0}", nwDnservers);

        }

        /// <summary>
        /// Returns the text of the first resolved address only, whatever its family. An empty
        /// address list gives an empty string, and a resolution failure is logged and gives an
        /// empty string.
        /// </summary>
        public static string HostName2IP(string hostname)
        {
            StringBuilder ip = new StringBuilder();
            IPHostEntry hostEntry;
            try
            {
                hostEntry = Dns.Resolve(hostname);
                IPAddress[] ipAddress = hostEntry.AddressList;
                foreach (IPAddress item in ipAddress)
                {
                    ip.Append(item.ToString());
                    break;
                }
            }
            catch (Exception e)
            {
                logger.LogEvent(string.Format("HostName2IP-{0} Ex : {1}", hostname, e.Message.ToString()));
                return string.Empty;
            }

            return ip.ToString();
        }
    }
}
