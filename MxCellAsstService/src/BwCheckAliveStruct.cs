/*
 * Pairs a background worker with a cell interface name and a connection status flag.
 */
using System;
using System.ComponentModel;

namespace MxCellAsstService
{
    public struct BwCheckAliveStruct
    {
        public BackgroundWorker bw_check_alive;
        public String cell_interface;
        public Boolean connect_status;
    }
}
