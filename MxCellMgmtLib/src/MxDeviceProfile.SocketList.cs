/*
 * Builds a flat list of socket descriptions for a device model from its JSON profile. It clears
 * the caller's list, reads the port counts, then appends one entry per PCIe socket followed by one
 * per M.2B socket, with details filled by ReadPcieSocketInfo and ReadM2bSocketInfo.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using System.Management;
using ComPortAccessLibWrap;
using YamlDotNet;
using YamlDotNet.Core;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

using MxDeviceMgmtLib;
using static MxDeviceMgmtLib.DeviceInfo;

namespace MxCellMgmtLib
{
    public partial class MxDeviceProfile
    {
        public static void GetTotalDeviceProfileInfo(ModelInfo _modelInfo, ref List<SOCKET_INFO> _socketInfoList)
        {
            Console.WriteLine($"GetTotalDeviceProfileInfo....ModelName={_modelInfo.modelName}");
            // Earlier contents are discarded, and PCIe entries always precede M.2B entries.
            _socketInfoList.Clear();

            dynamic profileInfo = ReadModelJsonDevice(_modelInfo);
            // A count of zero skips its loop; a missing key or non-integer value throws at the
            // cast.
            int numPcieSockets = (int)profileInfo["NUM_OF_PCIE_PORTS"];
            int numM2bSockets = (int)profileInfo["NUM_OF_M2B_PORTS"];

            //Read PCIE Sockets Positions & Hub config
            for (int iSocket = 1; iSocket < numPcieSockets + 1; iSocket++)
            {
                SOCKET_INFO socketInfo = new SOCKET_INFO();
                socketInfo.method = "PCIE";
                socketInfo.pcie = new PCIE_SOCKET_INFO();
                // Socket keys are one-based, e.g. two PCIe ports give "PCIE_1" and "PCIE_2".
                socketInfo.usb2_port = (int)profileInfo["PCIE_" + iSocket.ToString()]["USB2_PORT"];
                // PCIe sockets record no USB3 port, so it is set to 0.
                socketInfo.usb3_port = 0;
                ReadPcieSocketInfo(profileInfo["PCIE_" + iSocket.ToString()]["SOCKET_INFO"], ref socketInfo.pcie);
                _socketInfoList.Add(socketInfo);
            }

            //Read M2b Sockets Positions & Hub config
            for (int iSocket = 1; iSocket < numM2bSockets + 1; iSocket++)
            {
                SOCKET_INFO socketInfo = new SOCKET_INFO();
                socketInfo.method = "M2B";
                socketInfo.m2b = new M2B_SOCKET_INFO();
                socketInfo.usb2_port = (int)profileInfo["M.2B_" + iSocket.ToString()]["USB2_PORT"];
                // M.2B sockets carry both USB2 and USB3 ports.
                socketInfo.usb3_port = (int)profileInfo["M.2B_" + iSocket.ToString()]["USB3_PORT"];
                ReadM2bSocketInfo(profileInfo["M.2B_" + iSocket.ToString()]["SOCKET_INFO"], ref socketInfo.m2b);
                _socketInfoList.Add(socketInfo);
            }
        }
    }
}
