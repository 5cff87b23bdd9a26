/*
 * Reads and writes per-cellular settings and a check-alive block in CellularConfig.ini, using the
 * DeviceInfo private-profile read and write calls. Each cellular interface has two sections.
 * "CellularN" holds a CellName key that maps an interface name to the number N, and "CellularN
 * Profile" holds its APN, SIM slot, PIN and IP method keys. GetConfigCellIndex turns a name into N
 * by scanning the CellName keys, and most per-cell readers and writers call it first to pick their
 * section. The list reader instead walks N from 1 up to the Count key of the CellInterface
 * section.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Text;

namespace MxCellMgmtLib
{
    public class MxCellConfig
    {
        public static string cellConfigFile = "CellularConfig.ini";

        public static string folderPath = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Static initializers run in text order, so folderPath is already set when this path is
        /// built. The path is built once, so changing folderPath or cellConfigFile later does not
        /// move it.
        /// </summary>
        public static string cellConfigPath = $"{folderPath}\\{cellConfigFile}";

        /// <summary>
        /// Writes only the Pin code key of the cell's profile section. When no CellName matches,
        /// the method returns without writing and gives the caller no sign of it.
        /// </summary>
        public static void WriteCellPinCode(string cell_interface, string pin_code)
        {
            int idx = GetConfigCellIndex(cell_interface);

            if (idx != -1)
            {
                MxDeviceMgmtLib.DeviceInfo.WritePrivateProfileString($"Cellular{idx} Profile", "Pin code", pin_code, MxCellConfig.cellConfigPath);
            }
        }

        /// <summary>
        /// Pairs config slots with profiles by cell name, not by list position. For each of the
        /// sections Cellular1 to Cellular3 it reads CellName and looks for a profile with the same
        /// cellName. A profile whose name appears in none of those three sections is not written,
        /// and when two profiles share a name only the first is used. Each match overwrites all
        /// five profile keys.
        /// </summary>
        public static void WriteCellConnectProfileInfo(List<ConnectProfile> profileList)
        {
            for (int i = 0; i < 3; i++)
            {
                // write profile into config file
                StringBuilder cellName = new StringBuilder(256);
                MxDeviceMgmtLib.DeviceInfo.GetPrivateProfileString($"Cellular{i + 1}", "CellName", "", cellName, 255, MxCellConfig.cellConfigPath);
                int idx = profileList.FindIndex(cell => cell.cellName == cellName.ToString());
                if (idx != -1)
                {
                    ConnectProfile profile = profileList[idx];
                    MxDeviceMgmtLib.DeviceInfo.WritePrivateProfileString($"Cellular{i + 1} Profile", "Internet APN", profile.internetApn, MxCellConfig.cellConfigPath);
                    MxDeviceMgmtLib.DeviceInfo.WritePrivateProfileString($"Cellular{i + 1} Profile", "Attach APN", profile.attachApn, MxCellConfig.cellConfigPath);
                    MxDeviceMgmtLib.DeviceInfo.WritePrivateProfileString($"Cellular{i + 1} Profile", "SIM slot", profile.sim_slot.ToString(), MxCellConfig.cellConfigPath);
                    MxDeviceMgmtLib.DeviceInfo.WritePrivateProfileString($"Cellular{i + 1} Profile", "Pin code", profile.pin_code, MxCellConfig.cellConfigPath);
                    MxDeviceMgmtLib.DeviceInfo.WritePrivateProfileString($"Cellular{i + 1} Profile", "IP method", profile.ip_method, MxCellConfig.cellConfigPath);
                }
            }
        }
        /// <summary>
        /// Rebuilds the list in place: the ref is never reassigned, so the caller's own list object
        /// is cleared and refilled.
        /// </summary>
        public static void ReadCellConnectProfileInfoList(ref List<ConnectProfile> profileList)
        {
            profileList.Clear();
            // retrieve cellular count
            StringBuilder outStr = new StringBuilder(256);
            MxDeviceMgmtLib.DeviceInfo.GetPrivateProfileString("CellInterface", "Count", "", outStr, 255, MxCellConfig.cellConfigPath);
            int count = 0;
            // A missing or non-numeric Count leaves count at 0, so the list comes back empty. With
            // Count 2 it reads Cellular1, Cellular2 and their Profile sections.
            int.TryParse(outStr.ToString(), out count);
            for (int i = 0; i < count; i++)
            {
                // An exception while reading one cell is printed and that cell is left out. Later
                // cells are still read, so list positions can shift.
                try
                {
                    ConnectProfile profile = new ConnectProfile();
                    // retrieve cellName
                    MxDeviceMgmtLib.DeviceInfo.GetPrivateProfileString($"Cellular{i + 1}", "CellName", "", outStr, 255, MxCellConfig.cellConfigPath);
                    profile.cellName = outStr.ToString();
                    // retrieve internet Apn
                    MxDeviceMgmtLib.DeviceInfo.GetPrivateProfileString($"Cellular{i + 1} Profile", "Internet APN", "", outStr, 255, MxCellConfig.cellConfigPath);
                    profile.internetApn = outStr.ToString();
                    // retrieve attach Apn
                    MxDeviceMgmtLib.DeviceInfo.GetPrivateProfileString($"Cellular{i + 1} Profile", "Attach APN", "", outStr, 255, MxCellConfig.cellConfigPath);
                    profile.attachApn = outStr.ToString();
                    // retrieve SIM slot
                    MxDeviceMgmtLib.DeviceInfo.GetPrivateProfileString($"Cellular{i + 1} Profile", "SIM slot", "", outStr, 255, MxCellConfig.cellConfigPath);
                    // TryParse writes 0 on failure, so an empty or non-numeric SIM slot becomes 0
                    // here.
                    int.TryParse(outStr.ToString(), out profile.sim_slot);
                    // retrieve pin code
                    MxDeviceMgmtLib.DeviceInfo.GetPrivateProfileString($"Cellular{i + 1} Profile", "Pin code", "", outStr, 255, MxCellConfig.cellConfigPath);
                    profile.pin_code = outStr.ToString();
                    // retrieve ip method
                    MxDeviceMgmtLib.DeviceInfo.GetPrivateProfileString($"Cellular{i + 1} Profile", "IP method", "", outStr, 255, MxCellConfig.cellConfigPath);
                    profile.ip_method = outStr.ToString();
                    profileList.Add(profile);
                }
                catch (Exception e)
                {
                    Console.WriteLine("Ex:");
                    Console.WriteLine(e.Message.ToString());
                }
            }
        }

        /// <summary>
        /// The caller's profile is replaced with a new instance first, so an unknown cellName
        /// returns a blank profile rather than the old values. cellName itself is not copied into
        /// the profile.
        /// </summary>
        public static void ReadCellConnectProfileInfo(string cellName, ref ConnectProfile profile)
        {
            profile = new ConnectProfile();

            StringBuilder outStr = new StringBuilder(256);
            int idx = GetConfigCellIndex(cellName);
            if (idx == -1)
            {
                return;
            }
            // Example: a cell found at index 2 reads its keys from the section "Cellular2
            // Profile".
            string sectionStr = string.Format("Cellular{0} Profile", idx);
            // retrieve internet Apn
            MxDeviceMgmtLib.DeviceInfo.GetPrivateProfileString(sectionStr, "Internet APN", "", outStr, 255, cellConfigPath);
            profile.internetApn = outStr.ToString();
            // retrieve attach Apn
            profile.attachApn = outStr.ToString();
            MxDeviceMgmtLib.DeviceInfo.GetPrivateProfileString(sectionStr, "Attach APN", "", outStr, 255, cellConfigPath);
            profile.attachApn = outStr.ToString();
            // retrieve SIM slot
            MxDeviceMgmtLib.DeviceInfo.GetPrivateProfileString(sectionStr, "SIM slot", "", outStr, 255, cellConfigPath);
            int.TryParse(outStr.ToString(), out profile.sim_slot);
            // retrieve pin code
            MxDeviceMgmtLib.DeviceInfo.GetPrivateProfileString(sectionStr, "Pin code", "", outStr, 255, cellConfigPath);
            profile.pin_code = outStr.ToString();
            // retrieve ip method
            MxDeviceMgmtLib.DeviceInfo.GetPrivateProfileString(sectionStr, "IP method", "", outStr, 255, cellConfigPath);
            profile.ip_method = outStr.ToString();
        }

        /// <summary>
        /// The numbers are stored as decimal text, which ReadCheckAliveConfig parses back with
        /// int.TryParse.
        /// </summary>
        public static void WriteCheckAliveConfig(CheckAliveConfig config)
        {
            MxDeviceMgmtLib.DeviceInfo.WritePrivateProfileString("CheckAliveConfig", "TargetHost", config.targetHost, MxCellConfig.cellConfigPath);
            MxDeviceMgmtLib.DeviceInfo.WritePrivateProfileString("CheckAliveConfig", "PingTimeout", config.pingTimeout.ToString(), MxCellConfig.cellConfigPath);
            MxDeviceMgmtLib.DeviceInfo.WritePrivateProfileString("CheckAliveConfig", "CheckInterval", config.checkInterval.ToString(), MxCellConfig.cellConfigPath);
            MxDeviceMgmtLib.DeviceInfo.WritePrivateProfileString("CheckAliveConfig", "RetryThreshold", config.retryThreshold.ToString(), MxCellConfig.cellConfigPath);
        }

        /// <summary>
        /// Returns false only if a read throws. Numeric keys that are missing or do not parse
        /// become 0, and the call still returns true. Because config is replaced before any read, a
        /// false result leaves the caller with a partly filled object.
        /// </summary>
        public static bool ReadCheckAliveConfig(ref CheckAliveConfig config)
        {
            config = new CheckAliveConfig();
            try
            {
                // target host
                StringBuilder outStr = new StringBuilder(256);
                MxDeviceMgmtLib.DeviceInfo.GetPrivateProfileString("CheckAliveConfig", "TargetHost", "", outStr, 255, MxCellConfig.cellConfigPath);
                config.targetHost = outStr.ToString();
                // ping timeout
                MxDeviceMgmtLib.DeviceInfo.GetPrivateProfileString("CheckAliveConfig", "PingTimeout", "", outStr, 255, MxCellConfig.cellConfigPath);
                int.TryParse(outStr.ToString(), out config.pingTimeout);
                // Check interval
                MxDeviceMgmtLib.DeviceInfo.GetPrivateProfileString("CheckAliveConfig", "CheckInterval", "", outStr, 255, MxCellConfig.cellConfigPath);
                int.TryParse(outStr.ToString(), out config.checkInterval);
                // Retry threshold
                MxDeviceMgmtLib.DeviceInfo.GetPrivateProfileString("CheckAliveConfig", "RetryThreshold", "", outStr, 255, MxCellConfig.cellConfigPath);
                int.TryParse(outStr.ToString(), out config.retryThreshold);
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

		public static bool ReadProfileSimSlotFromConfig(string cellName, ref int sim_slot)
		{
			try
			{
				StringBuilder outStr = new StringBuilder(256);
				int idx = GetConfigCellIndex(cellName);
				string sectionStr = string.Format("Cellular{0} Profile", idx);
				// SIM slot
				MxDeviceMgmtLib.DeviceInfo.GetPrivateProfileString(sectionStr, "SIM slot", "", outStr, 255, MxCellConfig.cellConfigPath);

				int tempSimSlot = -1;
				// An empty or non-numeric SIM slot gives -1 here, while the profile readers above
				// give 0 for the same value.
				if (int.TryParse(outStr.ToString(), out tempSimSlot))
				{
					sim_slot = tempSimSlot;
				}
				else
				{
					sim_slot = -1;
				}                
			}
			catch (Exception e)
			{
				Console.WriteLine("ReadSimSlotFromConfig Ex:");
				Console.WriteLine(e.Message.ToString());
				return false;
			}

			return true;
		}

		/// <summary>
		/// Returns false when the cell name is unknown or the write throws, and true otherwise.
		/// </summary>
		public static bool WriteProfileSimSlotToConfig(string cellName, int sim_slot)
		{
			try
			{
				StringBuilder outStr = new StringBuilder(256);
				// An unknown cellName gives idx -1, and nothing is written.
				int idx = GetConfigCellIndex(cellName);
				if (idx == -1)
				{
					return false;
				}
				string sectionStr = string.Format("Cellular{0} Profile", idx);
				// SIM slot
				MxDeviceMgmtLib.DeviceInfo.WritePrivateProfileString(sectionStr, "SIM slot", sim_slot.ToString(), MxCellConfig.cellConfigPath);
			}
			catch (Exception e)
			{
				Console.WriteLine("WriteSimSlotToConfig Ex:");
				Console.WriteLine(e.Message.ToString());
				return false;
			}

			return true;
		}

		/// <summary>
		/// On success apn is always assigned, and a missing key yields the empty default.
		/// </summary>
		public static bool ReadConnectProfileApn(string cellName, ref string apn)
        {
            try
            {
                StringBuilder outStr = new StringBuilder(256);
                int idx = GetConfigCellIndex(cellName);
                string sectionStr = string.Format("Cellular{0} Profile", idx);
                // Internet APN
                MxDeviceMgmtLib.DeviceInfo.GetPrivateProfileString(sectionStr, "Internet APN", "", outStr, 255, MxCellConfig.cellConfigPath);
                apn = outStr.ToString();
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Scans sections Cellular1 up to the slot count that MxDeviceProfile reports for the model
        /// read by GetModelSerial. It returns the first N whose CellName equals cellName exactly,
        /// case included, or -1 if none does. Example: with "Cellular" in Cellular1 and "Cellular
        /// 2" in Cellular2, "Cellular 2" gives 2 and "cellular 2" gives -1. Each call reads the
        /// model info again.
        /// </summary>
        public static int GetConfigCellIndex(string cellName)
        {
            int idx = -1;
            MxDeviceMgmtLib.DeviceInfo.ModelInfo modelInfo = new MxDeviceMgmtLib.DeviceInfo.ModelInfo();
            MxDeviceMgmtLib.DeviceInfo.GetModelSerial(ref modelInfo);
            int cellularCount = MxDeviceProfile.GetTotalSlotCount(modelInfo);
            StringBuilder name = new StringBuilder(256);
            for (int i = 1; i <= cellularCount; i++)
            {
                MxDeviceMgmtLib.DeviceInfo.GetPrivateProfileString($"Cellular{i}", "CellName", "", name, 255, MxCellConfig.cellConfigPath);
                if (name.ToString() == cellName)
                {
                    idx = i;
                    break;
                }
            }
            return idx;
        }
    }
}
