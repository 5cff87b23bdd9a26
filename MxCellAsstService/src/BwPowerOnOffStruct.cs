/*
 * Pairs a background worker for a power action with a SOCKET_INFO value.
 */
using System.ComponentModel;
using MxCellMgmtLib;

namespace MxCellAsstService
{
    public struct BwPowerOnOffStruct
    {
        public BackgroundWorker bw_power_action;
        public SOCKET_INFO socket_info;
    }
}
