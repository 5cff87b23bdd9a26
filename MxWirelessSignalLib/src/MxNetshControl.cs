/*
 * Reads wireless interface details by running the system netsh tool and parsing its text output
 * into Wi-Fi and mobile broadband records. Each list method clears the caller's list, runs one
 * netsh command through RunNetshCmd, returns early when the output reports no interface, and
 * otherwise splits the output into lines and builds one record per interface block. Values are the
 * text after the first colon of a line. Parse exceptions are caught and logged, keeping whatever
 * entries were added before the failure.
 */
using MxDeviceMgmtLib;
using System;
using System.Collections.Generic;

namespace MxWirelessSignalLib {
    public class MxNetshControl {
        public Logger logger = new Logger();

        /// <summary>
        /// Absolute path in the system directory, so the process runs this netsh.exe rather than
        /// one found by name.
        /// </summary>
        string netshPath = System.IO.Path.Combine(Environment.SystemDirectory, "netsh.exe");

        public MxNetshControl () {

        }

        public void GetWiFiInterfaceInfoList ( ref List<WiFiInterfaceInfo> _wifiInfoList ) {
            // Cleared first, so the early return below hands the caller an empty list.
            _wifiInfoList.Clear();

            string o_strResult = string.Empty;
            string i_strArg = string.Format("wlan show interface");

            RunNetshCmd(i_strArg, ref o_strResult);

            if ( o_strResult.Contains("There is no wireless interface on the system") == true ) {
                return;
            }

            try {
                // Splitting on both CR and LF with empty entries removed treats each CRLF as one
                // break and drops blank lines.
                string[] o_strLineArr = o_strResult.Split(new char[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                int nLineCount = o_strLineArr.Length;
                bool bHasInfo = false;
                WiFiInterfaceInfo tWifiInfo = new WiFiInterfaceInfo();

                for ( int i = 0; i < nLineCount; i++ ) {
                    // A block begins at a line containing "Name" followed by one containing
                    // "Description"; the previous block is added first, and bHasInfo stops the
                    // first block from adding an empty record.
                    if ( o_strLineArr[ i ].Contains("Name") == true && o_strLineArr[ i + 1 ].Contains("Description") == true ) {
                        if ( bHasInfo == true ) {
                            _wifiInfoList.Add(tWifiInfo);
                        }

                        bHasInfo = true;
                        tWifiInfo = new WiFiInterfaceInfo();
                        // "    Name : Wi-Fi" gives "Wi-Fi"; a line without a colon keeps its whole
                        // text, since IndexOf returns -1 and nothing is removed.
                        tWifiInfo.name = o_strLineArr[ i ].Remove(0, o_strLineArr[ i ].IndexOf(':') + 1).Trim();
                        tWifiInfo.description = o_strLineArr[ i + 1 ].Remove(0, o_strLineArr[ i + 1 ].IndexOf(':') + 1).Trim();
                        tWifiInfo.signal = "0%";
                        tWifiInfo.interfaceType = "Primary";
                    }

                    // Contains is a substring test, so any line holding these words updates the
                    // current record, a later match overwriting an earlier one.
                    if ( o_strLineArr[ i ].Contains("Interface type") == true ) {
                        tWifiInfo.interfaceType = o_strLineArr[ i ].Remove(0, o_strLineArr[ i ].IndexOf(':') + 1).Trim();
                    }
                    if ( o_strLineArr[ i ].Contains("State") == true ) {
                        tWifiInfo.state = o_strLineArr[ i ].Remove(0, o_strLineArr[i].IndexOf(':') + 1).Trim();
                    }
                    if ( o_strLineArr[ i ].Contains("Signal") == true ) {
                        tWifiInfo.signal = o_strLineArr[ i ].Remove(0, o_strLineArr[ i ].IndexOf(':') + 1).Trim();
                    }
                }
                // The last block has no following Name line to trigger its add.
                _wifiInfoList.Add(tWifiInfo);
            } catch ( Exception e ) {
                logger.LogEvent(string.Format("xxxx [Exception] GetWiFiInterfaceInfoList Error: {0}", e.Message.ToString()));
            }
        }

        public void GetCellInterfaceInfoList ( ref List<CellInterfaceInfo> _cellInfoList ) {
            _cellInfoList.Clear();

            string o_strResult = string.Empty;
            string i_strArg = string.Format("mbn show interface");

            RunNetshCmd(i_strArg, ref o_strResult);

            if ( o_strResult.Contains("There is no Mobile Broadband interface") == true ) {
                return;
            }

            try {
                string[] o_strLineArr = o_strResult.Split(new char[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                int nLineCount = o_strLineArr.Length;

                for ( int i = 0; i < nLineCount; i++ ) {
                    // Contains is checked first because Remove with an index of -1 would throw;
                    // the title must equal "Name" exactly.
                    if (( o_strLineArr[ i ].Contains(":") == true ) &&
                        ( o_strLineArr[ i ].Remove(o_strLineArr[ i ].IndexOf(':')).Trim().CompareTo("Name") == 0 )) {
                        // Each field is the first line of the block, up to the next "Name" line,
                        // whose title starts with the field's title, so blocks may differ in their
                        // lines; a field the block lacks stays empty.
                        string Field ( string title ) {
                            for ( int j = i + 1; j < nLineCount; j++ ) {
                                // A block line without a colon makes Remove throw, which ends
                                // parsing in the catch below.
                                string fieldTitle = o_strLineArr[ j ].Remove(o_strLineArr[ j ].IndexOf(':')).Trim();
                                if ( fieldTitle == "Name" )
                                    break;
                                if ( fieldTitle.StartsWith(title) )
                                    return o_strLineArr[ j ].Remove(0, o_strLineArr[ j ].IndexOf(':') + 1).Trim();
                            }
                            return string.Empty;
                        }

                        CellInterfaceInfo tCellInfo = new CellInterfaceInfo();
                        tCellInfo.name = o_strLineArr[ i ].Remove(0, o_strLineArr[ i ].IndexOf(':') + 1).Trim();
                        tCellInfo.description = Field("Description");
                        tCellInfo.state = Field("State");
                        tCellInfo.signal = Field("Signal");
                        _cellInfoList.Add(tCellInfo);
                    }
                }
            } catch ( Exception e ) {
                logger.LogEvent(string.Format("xxxx [Exception] GetCellInterfaceInfoList Error: {0}", e.Message.ToString()));
            }
        }

        private bool RunNetshCmd ( string netshArg, ref string outStr ) {
            System.Diagnostics.Process process = new System.Diagnostics.Process();
            process.StartInfo.FileName = netshPath;
            process.StartInfo.Arguments = netshArg;

            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardInput = true;
            process.StartInfo.CreateNoWindow = true;

            process.Start();

            // Output is read before waiting, as waiting first could stall once netsh fills the
            // redirected pipe; ReadToEnd blocks until netsh closes its output.
            outStr = process.StandardOutput.ReadToEnd();

            // After 5000 ms the process is killed and false returned; callers ignore the result
            // and parse the output already read.
            if ( process.WaitForExit(5000) == false ) {
                Console.WriteLine("process time out, process kill");
                process.Kill();
                return false;
            }

            process.Close();

            return true;
        }
    }

}
