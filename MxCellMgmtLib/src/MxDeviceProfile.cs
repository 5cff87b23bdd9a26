/*
 * Reads the model's device JSON through ReadModelJsonDevice and answers slot hardware queries: the
 * GPIO control method and SIM control GPIO from the module's slotInterface section, and the total
 * slot count from the port counts.
 */
using MxCellMgmtLib;
using static MxDeviceMgmtLib.DeviceInfo;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Runtime;
using YamlDotNet.Core.Tokens;

namespace MxCellMgmtLib
{
    public partial class MxDeviceProfile 
    {
        public static string GetGpioCtrlMethod(ModelInfo _modelInfo, ModuleInfo moduleInfo)
        {          
            dynamic json = ReadModelJsonDevice(_modelInfo);
            // Nothing is caught here, so a missing key fails out to the caller.
            return json[moduleInfo.slotInterface]["SOCKET_INFO"]["METHOD"].ToString();
        }

        public static GPIO GetSimCtrlGpio(ModelInfo _modelInfo, ModuleInfo moduleInfo)
        {
            dynamic json = ReadModelJsonDevice(_modelInfo);
            GPIO gpio = new GPIO();
            try
            {
                string method = json[moduleInfo.slotInterface]["SOCKET_INFO"]["METHOD"].ToString();
                gpio = ReadGpioConfig(json[moduleInfo.slotInterface]["SOCKET_INFO"]["SIM"], method);
                // XOR with 1 flips the level, so DEFAULT 1 gives active 0 and DEFAULT 0 gives
                // active 1.
                gpio.active = (int)json[moduleInfo.slotInterface]["SOCKET_INFO"]["SIM"]["DEFAULT"] ^ 1;
            }
            catch (Exception ex)
            {
                Console.WriteLine("GetSimCtrlGpio Ex:");
                Console.WriteLine(ex.Message.ToString());
            }
            return gpio;
        }

        public static int GetTotalSlotCount(ModelInfo _modelInfo)
        {
            dynamic json = ReadModelJsonDevice(_modelInfo);
            int pcie_port_cnt = json["NUM_OF_PCIE_PORTS"];
            int m2b_port_cnt = json["NUM_OF_M2B_PORTS"];         
            // For example, 2 PCIe ports plus 1 M2B port gives 3 slots.
            return pcie_port_cnt + m2b_port_cnt;
        }
    }
}
