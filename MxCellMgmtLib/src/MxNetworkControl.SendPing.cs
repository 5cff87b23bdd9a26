using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace MxCellMgmtLib
{
    public partial class MxNetworkControl
    {
        /// <summary>
        /// What one echo gave: NativeCode is IcmpSendEcho2Ex's result (the number of replies, 0 on
        /// failure) and Status the reply's status, or the error code when nothing came back.
        /// </summary>
        struct PingReply
        {
            public uint NativeCode;
            public IPStatus Status;
        }

        /// <summary>
        /// Sends one ICMP echo from srcAddress to destAddress through the shared ICMP handle and
        /// waits up to timeout ms. Without pingData 32 bytes are sent; without options TTL 128.
        /// </summary>
        static PingReply SendPing(IPAddress srcAddress, IPAddress destAddress, int timeout, byte[] pingData, Interop.Option? requestOptions)
        {
            if (pingData == null)
            {
                pingData = new byte[32];
            }
            Interop.Option options = requestOptions ?? new Interop.Option { Ttl = 128 };

            // The reply buffer holds one reply, its data and room for an ICMP error message.
            int replySize = Interop.ReplyMarshalLength + pingData.Length + 8;
            IntPtr replyBuffer = Marshal.AllocHGlobal(replySize);
            try
            {
                uint nativeCode = Interop.IcmpSendEcho2Ex(Interop.IcmpHandle, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero,
                    BitConverter.ToUInt32(srcAddress.GetAddressBytes(), 0), BitConverter.ToUInt32(destAddress.GetAddressBytes(), 0),
                    pingData, (short)pingData.Length, ref options, replyBuffer, replySize, timeout);

                PingReply reply = new PingReply { NativeCode = nativeCode };
                if (nativeCode == 0)
                {
                    reply.Status = (IPStatus)Marshal.GetLastWin32Error();
                }
                else
                {
                    reply.Status = (IPStatus)((Interop.Reply)Marshal.PtrToStructure(replyBuffer, typeof(Interop.Reply))).Status;
                }
                return reply;
            }
            finally
            {
                Marshal.FreeHGlobal(replyBuffer);
            }
        }
    }
}
