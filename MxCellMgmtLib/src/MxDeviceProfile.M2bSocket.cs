/*
 * Fills the caller's socket description from a dynamic JSON device node. The access method is read
 * first because every GPIO read takes it. Then come the four CFG pins and the power, on/off, reset
 * and W_DISABLE pins, an optional SIM switch pin, and one alive pin plus module name for each
 * supported module.
 */
using System.Runtime.Serialization.Json;


using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;
using Newtonsoft.Json;

using MxDeviceMgmtLib;


namespace MxCellMgmtLib
{
    public partial class MxDeviceProfile
    {
        private static void ReadM2bSocketInfo(dynamic json_device, ref M2B_SOCKET_INFO socket_info)
        {
            // Every ReadGpioConfig call below needs this value, so it must be set first.
            socket_info.method = json_device["METHOD"];
            socket_info.CFG = new GPIO[]
            {
                ReadGpioConfig(json_device["CFG"]["CFG0"], socket_info.method), // CFG0
                ReadGpioConfig(json_device["CFG"]["CFG1"], socket_info.method), // CFG1
                ReadGpioConfig(json_device["CFG"]["CFG2"], socket_info.method), // CFG2
                ReadGpioConfig(json_device["CFG"]["CFG3"], socket_info.method)  // CFG3
            };
            socket_info.power = ReadGpioConfig(json_device["POWER"], socket_info.method);
            socket_info.moduleOnOff = ReadGpioConfig(json_device["MODULE_ON_OFF"], socket_info.method);
            socket_info.reset = ReadGpioConfig(json_device["RESET"], socket_info.method);
            socket_info.w_disable = ReadGpioConfig(json_device["W_DISABLE"], socket_info.method);

            // SIM is optional; without it, simCtrl keeps whatever the caller passed in.
            if(json_device["SIM"] != null)
            {
                socket_info.simCtrl = ReadGpioConfig(json_device["SIM"], socket_info.method);
                // simCtrl contains the active state of the GPIO. For a SIM switch control GPIO, ACTIVE LOW means WIRELESS, and ACTIVE HIGH means SIM card. Need to reverse the ACTIVE LOW/HIGH logic
                int default_state = json_device["SIM"]["DEFAULT"];
                // XOR with 1 flips the lowest bit, so DEFAULT 0 gives active 1 and DEFAULT 1 gives
                // active 0.
                socket_info.simCtrl.active = default_state ^ 1;    // invert default state
            }

            int support_module_num = json_device["ALIVE"]["SUPPORT_MODULE_NUM"];
            // A count of 0 gives an empty array, and the loop then reads nothing.
            socket_info.module_status = new MODULE_STATUS[support_module_num];
            for (int i = 0; i < support_module_num; i++)
            {
                // Keys are one-based, so index 0 reads MODULE_1, and a count of 2 reads MODULE_1
                // and MODULE_2.
                string module_id = string.Format("MODULE_{0}", i + 1);
                socket_info.module_status[i].alive = ReadGpioConfig(json_device["ALIVE"][module_id], socket_info.method);
                socket_info.module_status[i].module = json_device["ALIVE"][module_id]["MODULE"].ToString();
            }
        }
    }
}
