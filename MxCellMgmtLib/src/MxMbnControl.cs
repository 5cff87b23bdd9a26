/*
 * Drives the Windows mobile-broadband interfaces by running netsh mbn commands and parsing their
 * text output. Every command goes through RunNetshCmd, which starts netsh.exe, captures its
 * standard output and waits up to five seconds. Caller-supplied names pass through EscapeArg first
 * so they stay inside their quotes. Setting an APN follows a fixed order: read the current APN
 * from the named profile; only if it differs, fill an XML template, delete the old profile and add
 * the new file; then read the APN back to report the result. Interface details come from splitting
 * "mbn show interface" output into CellInterfaceInfo values, and one static list caches them for
 * lookups by description.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace MxCellMgmtLib
{
    public class MxMbnControl
    {
        /* The structure of cellInterfaceInfoList
        1. Cellular
        2. Cellular 2
        ....
        XXX. Cellular XXX
        */
        private static List<CellInterfaceInfo> cellInterfaceInfoList = new List<CellInterfaceInfo>();

        private static string baseDir = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Template XML files are read from this folder and generated profile files are written
        /// back into it.
        /// </summary>
        private static string folderPath = $"{baseDir}\\MxConnectionProfile";
        /// <summary>
        /// Per-interface profile names append an underscore and the interface name, e.g.
        /// "MxProfile_internet_Cellular 2".
        /// </summary>
        public static string defaultProfile = "MxProfile_internet";
        public static string defaultDmProfile = "MxProfile_attach";

        public MxMbnControl()
        {

        }

        /// <summary>
        /// The profile is picked by name, so it must already have been added to the interface, for
        /// example through AddProfile.
        /// </summary>
        public static bool Connect(string _cellName, string _profileName)
        {
            string outStr = string.Empty;
            string cmdStr = string.Format("mbn connect interface=\"{0}\" connmode=name name=\"{1}\"", EscapeArg(_cellName), EscapeArg(_profileName));

            // Success is judged by "error" in the output, in any case, and by netsh ending in
            // time; the exit code is ignored.
            if (!RunNetshCmd(cmdStr, ref outStr) || outStr.IndexOf("error", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Uses the same success rule as Connect.
        /// </summary>
        public static bool Disconnect(string _cellName)
        {
            string outStr = string.Empty;
            string cmdStr = string.Format("mbn disconnect interface=\"{0}\"", EscapeArg(_cellName));

            if (!RunNetshCmd(cmdStr, ref outStr) || outStr.IndexOf("error", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return false;
            }
            else
            {
                return true;
            }
        }


        public static string GetConnectionStatusByMbn(string cellInterface)
        {
            /* Check connection state by netsh mbn show interface
             * The output string
             * "Cellular" is not available.
             *  
             * The output string
             * "Cellular " display :State    |          Connected
             * */
            List<CellInterfaceInfo> cellInfoList = new List<CellInterfaceInfo>();
            // Runs netsh on each call and bypasses the static cache, so the state reflects the
            // moment of the call.
            GetCellInterfaceInfoList(ref cellInfoList);

            // CellInterfaceInfo is a struct, so when no interface has this exact name Find gives
            // a default one and the state is null.
            return cellInfoList.Find(cell => cell.name == cellInterface).state;
        }

        /// <summary>
        /// Returns the whole third non-empty line, title included. With the sample below, that is
        /// the Internet connectivity state line, not just its value.
        /// </summary>
        public static string GetProfileState(string cellInterface, string profileName)
        {
            string outStr = string.Empty;
            string cmdStr = string.Format("mbn show profilestate interface=\"{0}\" name=\"{1}\"", EscapeArg(cellInterface), EscapeArg(profileName));
            RunNetshCmd(cmdStr, ref outStr);
            /*
             The output string
             Interface name               :  Cellular
             Profile name                 :  Orange Guinea
             Internet connectivity state  :  Attached
             Service availability state   :  Available
             */
            string[] info = outStr.Split(new char[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);

            // Output with fewer than three non-empty lines makes this index throw
            // IndexOutOfRangeException.
            return info[2];
        }

        /// <summary>
        /// Maps "internet" to the profile subcommand and "attach" to dmprofile; any other selection
        /// leaves the subcommand empty. An empty result, which MbnSetApn reads as failure, means no
        /// output line contained "Access Point Name".
        /// </summary>
        public static string GetApnFromProfile(string _selection, string _profileName)
        {
            string cmdType = string.Empty;
            if (_selection == "internet")
            {
                cmdType = "profile";
            }
            else if (_selection == "attach")
            {
                cmdType = "dmprofile";
            }

            string returnApn = string.Empty;
            string outStr = string.Empty;
            string cmdStr = string.Format("mbn show {0} name=\"{1}\"", cmdType, EscapeArg(_profileName));

            RunNetshCmd(cmdStr, ref outStr);

            string[] profileInfoLines = outStr.Split(new char[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            IEnumerable<string> lineQuery = from line in profileInfoLines where line.Contains("Access Point Name") select line;

            if (lineQuery.Count() == 0)
            {
                return "";
            }
            else
            {
                returnApn = lineQuery.FirstOrDefault();
                // Only the text before the first colon is removed, so an APN that itself holds a
                // colon stays whole. Example: "Access Point Name : a:b" gives "a:b".
                returnApn = returnApn.Remove(0, returnApn.IndexOf(':') + 1).Trim();
                return returnApn;
            }
        }

        /// <summary>
        /// _description, _iccid and _ipType reach only the XML file and are never compared. A
        /// change to them alone, with the same APN, leaves the profile untouched.
        /// </summary>
        public static void MbnSetApn(string _cellName, string _description, string _iccid, string _apn, string _ipType)
        {
            string profile_name = $"{defaultProfile}_{_cellName}";

            // Get old apn
            string oldApn = GetApnFromProfile("internet", profile_name);
            Console.WriteLine($"Old Internet APN={oldApn}");

            // Check APN config
            if (oldApn != _apn)
            {
                string profile_path = CreateCellProfile(profile_name, _description, _iccid, _apn, _ipType);
                // Deleting first clears any profile of this name before the new file is added.
                // Both netsh results are ignored, and only the APN read-back below shows whether
                // the change took effect.
                DeleteProfile("internet", _cellName, profile_name);
                AddProfile("internet", _cellName, profile_path);

                // Show new apn
                string newApn = GetApnFromProfile("internet", profile_name);
                if (newApn == "")
                {
                    Console.WriteLine("Set Internet APN failed.");
                }
                else
                {
                    Console.WriteLine($"New Internet APN={newApn}");
                }
            }
        }

        /// <summary>
        /// Follows the same sequence as MbnSetApn, but for the attach (dmprofile) kind and without
        /// a description.
        /// </summary>
        public static void MbnSetAttachApn(string _cellName, string _iccid, string _apn, string _ipType)
        {
            string dm_profile_name = $"{defaultDmProfile}_{_cellName}";

            // Get old apn
            string oldDmApn = GetApnFromProfile("attach", dm_profile_name);
            Console.WriteLine($"Old Attach APN={oldDmApn}");

            // Check APN config
            if (oldDmApn != _apn)
            {
                string dm_profile_path = CreateCellDmProfile(dm_profile_name, _iccid, _apn, _ipType);
                DeleteProfile("attach", _cellName, dm_profile_name);
                AddProfile("attach", _cellName, dm_profile_path);

                // show new apn
                string newDmApn = GetApnFromProfile("attach", dm_profile_name);
                if (newDmApn == "")
                {
                    Console.WriteLine("Set Attach APN failed.");
                }
                else
                {
                    Console.WriteLine($"New Attach APN={newDmApn}");
                }
            }
        }

        public static void DeleteProfile(string _selection, string _cellName, string _profileName)
        {
            string cmdType = string.Empty;
            if (_selection == "internet")
            {
                cmdType = "profile";
            }
            else if (_selection == "attach")
            {
                cmdType = "dmprofile";
            }

            string outStr = string.Empty;
            string cmdStr = string.Format("mbn delete {0} interface=\"{1}\" name=\"{2}\"", cmdType, EscapeArg(_cellName), EscapeArg(_profileName));

            // Both the output and the result are discarded, so deleting a profile that does not
            // exist goes unnoticed.
            RunNetshCmd(cmdStr, ref outStr);
        }

        /// <summary>
        /// The name argument carries the XML file path that CreateCellProfile or
        /// CreateCellDmProfile returns, not a profile name.
        /// </summary>
        public static void AddProfile(string _selection, string _cellName, string _profilePath)
        {
            string cmdType = string.Empty;
            if (_selection == "internet")
            {
                cmdType = "profile";
            }
            else if (_selection == "attach")
            {
                cmdType = "dmprofile";
            }

            string outStr = string.Empty;
            string cmdStr = string.Format("mbn add {0} interface=\"{1}\" name=\"{2}\"", cmdType, EscapeArg(_cellName), EscapeArg(_profilePath));

            RunNetshCmd(cmdStr, ref outStr);
        }

        /// <summary>
        /// Uses the plural subcommands (profiles, dmprofiles), unlike the singular ones that show a
        /// single profile.
        /// </summary>
        public static void GetProfileList(string selection, string cellInterface, ref List<string> profileList)
        {
            string cmdType = string.Empty;
            if (selection == "internet")
            {
                cmdType = "profiles";
            }
            else if (selection == "attach")
            {
                cmdType = "dmprofiles";
            }

            profileList.Clear();

            string outStr = string.Empty;
            string cmdStr = string.Format("mbn show {0} interface=\"{1}\"", cmdType, EscapeArg(cellInterface));

            RunNetshCmd(cmdStr, ref outStr);

            // Show all profile name which under this cellular interface
            string[] profileLines = outStr.Trim().Split(new char[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            int lineCount = profileLines.Length;

            for (int i=2; i< lineCount; i++)
            {
                if (!profileLines[i].Contains("None"))
                {
                    profileList.Add(profileLines[i].Trim());
                }
            }
        }

        public static string GetCellSignal(string cellInterface)
        {
            string outStr = string.Empty;
            string cmdStr = string.Format("mbn show signal interface=\"{0}\"", EscapeArg(cellInterface));
            RunNetshCmd(cmdStr, ref outStr);

            // Find the string of the RSSI strength
            string[] content = outStr.Split(new char[] { '-', ':', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            return content[3].Trim();
        }

        public static string GetMbnAllInterfaceInfo()
        {
            string outStr = string.Empty;
            string cmdStr = string.Format("mbn show interface");
            RunNetshCmd(cmdStr, ref outStr);
            return outStr;
        }

        /// <summary>
        /// Find matches the description exactly. With no match, _cellInfo becomes a default value
        /// whose strings are null.
        /// </summary>
        public static void GetCellInterfaceInfoByDescription(string _description, ref CellInterfaceInfo _cellInfo)
        {
            if (cellInterfaceInfoList.Count == 0)
            {
                GetCellInterfaceInfoList(ref cellInterfaceInfoList);
            }

            _cellInfo = cellInterfaceInfoList.Find(cell => (cell.description == _description));
        }

        public static void GetCellInterfaceInfoList(ref List<CellInterfaceInfo> _cellInfoList)
        {
            // clear first
            _cellInfoList.Clear();

            // check connection state by netsh mbn show interface
            // The output string
            // "Cellular" is not available.
            //  
            // The output string
            // "Cellular " display :State    |          Connected

            string outStr = string.Empty;
            string cmdStr = "mbn show interface";
            RunNetshCmd(cmdStr, ref outStr);

            /*
            The output string
            Name                   : Cellular       
            Description            : NETGEAR MR6150 SDX55 Module
            Adapter Id             : {D045D3FE-01D6-4929-BE0B-C5B93E64B62F}
            LUID                   : 0x000608204A020000
            GUID                   : {cdbc1adc-974d-11e9-19b5-de8808862e77}
            State                  : Connected   
            bInterfaceNumber       : 0x0         
            Device Type            : GSM         
            Device State           : READY       
            State                  : Operational 
            Manufacturer           : NETGEAR     
            Model                  : MR6150      
            Firmware Version       : EM060KGLBMR6  
            Provider               : Verizon     

            Name                   :  Cellular 2    
            Description            :  NETGEAR MR6150 SDX55 Module
            Adapter Id             :  {ACA7810F-7CB5-436B-89AF-A419E5A272A4}
            LUID                   :  0x000608204A020001
            GUID                   :  {f02cbb5d-974d-11e9-19b5-de8808862e77}
            bInterfaceNumber       :  0x0         
            Device Type            :  GSM
            Device State           :  READY       
            State                  :  Operational 
            Manufacturer           :  NETGEAR     
            Model                  :  MR6150      
            Firmware Version       :  EM060KGLBMR6
            Provider               :  Verizon     
            */;

            string[] interfaceInfo = outStr.Split(new char[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            int lineCount = interfaceInfo.Length;
            for (int i = 0; i < lineCount; i++)
            {
                // Every non-empty output line must contain a colon, because Remove with index -1
                // throws ArgumentOutOfRangeException and ends the parse.
                string lineTitle = interfaceInfo[i].Remove(interfaceInfo[i].IndexOf(':')).Trim();

                // Each field is the first line of the block, up to the next "Name" line, whose
                // title starts with the field's title, as blocks differ in their lines (the second
                // sample has no connection "State" line); a field the block lacks stays empty.
                if (lineTitle.CompareTo("Name") == 0)
                {
                    string Field(string title)
                    {
                        for (int j = i + 1; j < lineCount; j++)
                        {
                            string fieldTitle = interfaceInfo[j].Remove(interfaceInfo[j].IndexOf(':')).Trim();
                            if (fieldTitle == "Name")
                                break;
                            if (fieldTitle.StartsWith(title))
                                return interfaceInfo[j].Remove(0, interfaceInfo[j].IndexOf(':') + 1).Trim();
                        }
                        return string.Empty;
                    }

                    CellInterfaceInfo info = new CellInterfaceInfo();
                    // The name comes from the Name line itself, e.g. "Cellular 2" for the second
                    // sample block.
                    info.name = interfaceInfo[i].Remove(0, interfaceInfo[i].IndexOf(':') + 1).Trim();
                    info.description = Field("Description");
                    // Example: the first sample block gets "Connected" because its first State
                    // line wins. The second block has no such line and gets "Operational" from its
                    // later State line. "Device State" never matches, because the title must start
                    // with "State".
                    info.state = Field("State");
                    info.manufacturer = Field("Manufacturer");
                    info.model = Field("Model");
                    info.fwVersion = Field("Firmware Version");
                    info.providerName = Field("Provider");

                    _cellInfoList.Add(info);
                }
            }
        }

        /// <summary>
        /// Loads TempDmProfile.xml, sets the first Name, SimIccID, AccessString and IPType
        /// elements, and saves the result as MxProfile_attach.xml in the same folder. The output
        /// path does not depend on name, so each call overwrites that file. A template missing any
        /// of these elements leaves FirstOrDefault null, and the assignment then throws
        /// NullReferenceException.
        /// </summary>
        public static string CreateCellDmProfile(string name, string simIccID, string apn, string pdpType)
        {
            string curDir = Directory.GetCurrentDirectory();
            string tempDmProfilePath = $"{folderPath}\\TempDmProfile.xml";
            XDocument dmProfileXml = XDocument.Load(tempDmProfilePath);

            // Elements are matched by this namespace plus local name, so a template in any other
            // namespace finds none of them.
            XNamespace xmlns = "http://www.microsoft.com/networking/WWAN/profile/v4";

            XElement nameField = dmProfileXml.Descendants().Elements(xmlns + "Name").FirstOrDefault();
            nameField.Value = name;

            XElement simIccIDField = dmProfileXml.Descendants().Elements(xmlns + "SimIccID").FirstOrDefault();
            simIccIDField.Value = simIccID;

            XElement apnField = dmProfileXml.Descendants().Elements(xmlns + "AccessString").FirstOrDefault();
            apnField.Value = apn;

            XElement ipTypeField = dmProfileXml.Descendants().Elements(xmlns + "IPType").FirstOrDefault();
            ipTypeField.Value = pdpType;

            string profilePath = $"{folderPath}\\{defaultDmProfile}.xml";
            dmProfileXml.Save(profilePath);
            return profilePath;
        }

        /// <summary>
        /// Works like CreateCellDmProfile, with an extra Description element, TempProfile.xml as
        /// the template and MxProfile_internet.xml as the output.
        /// </summary>
        public static string CreateCellProfile(string name, string description, string simIccID, string apn, string pdpType)
        {
            string tempProfilePath = $"{folderPath}\\TempProfile.xml";
            XDocument profileXml = XDocument.Load(tempProfilePath);

            XNamespace xmlns = "http://www.microsoft.com/networking/WWAN/profile/v4";

            XElement nameField = profileXml.Descendants().Elements(xmlns + "Name").FirstOrDefault();
            nameField.Value = name;

            XElement descriptionField = profileXml.Descendants().Elements(xmlns + "Description").FirstOrDefault();
            descriptionField.Value = description;

            XElement simIccIDField = profileXml.Descendants().Elements(xmlns + "SimIccID").FirstOrDefault();
            simIccIDField.Value = simIccID;

            XElement apnField = profileXml.Descendants().Elements(xmlns + "AccessString").FirstOrDefault();
            apnField.Value = apn;

            XElement ipTypeField = profileXml.Descendants().Elements(xmlns + "IPType").FirstOrDefault();
            ipTypeField.Value = pdpType;

            string profilePath = $"{folderPath}\\{defaultProfile}.xml";
            profileXml.Save(profilePath);
            return profilePath;
        }

        public static int GetCellularCountByMbn()
        {
            /* check all the cellular number by the netsh mbn show interface
             * Sample Text
             * Name                   : Cellular       
             * Name                   : Cellular 2
            */
            string outStr = string.Empty;
            string cmdStr = "mbn show interface";
            RunNetshCmd(cmdStr, ref outStr);

            string[] content = outStr.Split(new char[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            // Counts lines containing both "Name" and "Cellular", case sensitive; the sample above
            // gives 2. An interface whose name lacks "Cellular" is not counted.
            IEnumerable<string> lineQuery = from line in content where (line.Contains("Name") && line.Contains("Cellular")) select line;

            return lineQuery.Count();
        }

        public static bool CheckCellularExist(string cellInterface)
        {
            string outStr = string.Empty;
            string cmdStr = "mbn show interface";
            // Runs netsh on every call instead of using the static cache.
            RunNetshCmd(cmdStr, ref outStr);

            string[] allCells = outStr.Split(new char[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var cell in allCells)
            {
                // The value after the colon must be the whole name, so "Cellular" does not match
                // the line for "Cellular 2".
                if (cell.Contains("Name") && cell.Substring(cell.IndexOf(':') + 1).Trim() == cellInterface)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Strips double quotes so a value cannot close its quoted netsh argument early; e.g.
        /// Cell"x becomes Cellx. Null stays null, and string.Format writes it as an empty string.
        /// </summary>
        private static string EscapeArg(string value)
        {
            return value?.Replace("\"", string.Empty);
        }

        /// <summary>
        /// Returns false only on timeout; the exit code is never read. If netsh.exe cannot be
        /// started, Start throws and the exception reaches the caller.
        /// </summary>
        private static bool RunNetshCmd(string netshArg, ref string outStr)
        {
            Process proc = new Process();
            proc.StartInfo.FileName = "netsh.exe";
            proc.StartInfo.Arguments = netshArg;
            proc.StartInfo.UseShellExecute = false;
            proc.StartInfo.RedirectStandardOutput = true;
            proc.StartInfo.RedirectStandardInput = true;
            proc.StartInfo.CreateNoWindow = true; // no console window pops up

            proc.Start();
            // Reading to the end before waiting keeps netsh from blocking on a full output pipe.
            // It also means this call blocks until netsh closes its output, so the five-second
            // limit covers only the time after that.
            outStr = proc.StandardOutput.ReadToEnd();

            // After a timeout the process is killed and false is returned, but outStr already
            // holds everything read up to then.
            if (!proc.WaitForExit(5000)) // time out
            {
                Console.WriteLine("process time out, process kill");
                proc.Kill();
                proc.Close();
                return false;
            }

            proc.Close();
            return true;
        }
    }
}
