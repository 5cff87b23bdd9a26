using MxDeviceMgmtLib;
using System;
using System.Collections.Generic;

namespace MxWirelessSignalLib {
    public class MxNetshControl {
        public Logger logger = new Logger();

        string netshPath = System.IO.Path.Combine(Environment.SystemDirectory, "netsh.exe");

        public MxNetshControl () {

        }

        /// <summary>
        /// Fills the caller's list in place, clearing it first, so on any parse failure the list
        /// holds only the interfaces added before the exception.
        /// </summary>
        public void GetWiFiInterfaceInfoList ( ref List<WiFiInterfaceInfo> _wifiInfoList ) {
            _wifiInfoList.Clear();

            string o_strRns = string.Empty;
            string i_strArg = string.Format("wlan show interface");

            RunNetshCmd(i_strArg, ref o_strRns);

            // A system with no wireless adapter prints this message instead of interface blocks,
            // so the list is left empty.
            if ( o_strRns.Contains("There is no wireless interface on the system") == true ) {
                return;
            }

            try {
                string[] o_strRssArr = o_strRns.Split(new char[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                int nRssArrCount = o_strRssArr.Length;
                bool bRssFlag = false;
                WiFiInterfaceInfo tWig = new WiFiInterfaceInfo();

                for ( int i = 0; i < nRssArrCount; i++ ) {
                    // A new interface block starts where a Name line is directly followed by a
                    // Description line; the previous block is added before starting the next. A
                    // Name on the last line makes i + 1 run past the array, which the catch below
                    // logs.
                    if ( o_strRssArr[ i ].Contains("Name") == true && o_strRssArr[ i + 1 ].Contains("Description") == true ) {
                        if ( bRssFlag == true ) {
                            _wifiInfoList.Add(tWig);
                        }

                        bRssFlag = true;
                        tWig = new WiFiInterfaceInfo();
                        tWig.name = o_strRssArr[ i ].Remove(0, o_strRssArr[ i ].IndexOf(':') + 1).Trim();
                        tWig.description = o_strRssArr[ i + 1 ].Remove(0, o_strRssArr[ i + 1 ].IndexOf(':') + 1).Trim();
                        // Defaults for blocks that print no Signal or Interface type line, such as
                        // a disconnected adapter.
                        tWig.signal = "0%";
                        tWig.interfaceType = "Primary";
                    }

                    if ( o_strRssArr[ i ].Contains("Interface type") == true ) {
                        tWig.interfaceType = o_strRssArr[ i ].Remove(0, o_strRssArr[ i ].IndexOf(':') + 1).Trim();
                    }
                    // Substring match, so any line containing "State" overwrites the value; the
                    // last such line in a block wins.
                    if ( o_strRssArr[ i ].Contains("State") == true ) {
                        tWig.state = o_strRssArr[ i ].Remove(0, o_strRssArr[i].IndexOf(':') + 1).Trim();
                    }
                    if ( o_strRssArr[ i ].Contains("Signal") == true ) {
                        tWig.signal = o_strRssArr[ i ].Remove(0, o_strRssArr[ i ].IndexOf(':') + 1).Trim();
                    }
                }
                // The final block never meets a following Name line, so it is added here. Empty
                // output with no wireless message still adds one blank entry.
                _wifiInfoList.Add(tWig);
            } catch ( Exception e ) {
                logger.LogEvent(string.Format("xxxx [Exception] GetWiFiInterfaceInfoList Error: {0}", e.Message.ToString()));
            }
        }

        public void GetCellInterfaceInfoList ( ref List<CellInterfaceInfo> _cellInfoList ) {
            _cellInfoList.Clear();

            string o_strRns = string.Empty;
            string i_strArg = string.Format("mbn show interface");

            RunNetshCmd(i_strArg, ref o_strRns);

            if ( o_strRns.Contains("There is no Mobile Broadband interface") == true ) {
                return;
            }

            try {
                string[] o_strRssArr = o_strRns.Split(new char[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                int nRssArrCount = o_strRssArr.Length;

                for ( int i = 0; i < nRssArrCount; i++ ) {
                    // Matches only a key exactly equal to "Name" before the colon, so keys that
                    // merely contain "Name" are skipped.
                    if (( o_strRssArr[ i ].Contains(":") == true ) &&
                        ( o_strRssArr[ i ].Remove(o_strRssArr[ i ].IndexOf(':')).Trim().CompareTo("Name") == 0 )) {
                        // Each field is the first line of the block, up to the next "Name" line,
                        // whose title starts with the field's title, so blocks may differ in their
                        // lines; a field the block lacks stays empty.
                        string Field ( string title ) {
                            for ( int j = i + 1; j < nRssArrCount; j++ ) {
                                string fieldTitle = o_strRssArr[ j ].Remove(o_strRssArr[ j ].IndexOf(':')).Trim();
                                if ( fieldTitle == "Name" )
                                    break;
                                if ( fieldTitle.StartsWith(title) )
                                    return o_strRssArr[ j ].Remove(0, o_strRssArr[ j ].IndexOf(':') + 1).Trim();
                            }
                            return string.Empty;
                        }

                        CellInterfaceInfo tWig = new CellInterfaceInfo();
                        tWig.name = o_strRssArr[ i ].Remove(0, o_strRssArr[ i ].IndexOf(':') + 1).Trim();
                        tWig.description = Field("Description");
                        tWig.state = Field("State");
                        tWig.signal = Field("Signal");
                        _cellInfoList.Add(tWig);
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

            // Output is read to the end before waiting, so a full output pipe cannot block the
            // child; the 5000 ms wait starts only after the stream closes.
            String result = process.StandardOutput.ReadToEnd();

            outStr = result;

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
