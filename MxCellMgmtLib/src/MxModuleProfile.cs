/*
 * Reads per-vendor module profiles stored as YAML files named ModuleProfile[<vendor>].yml in the
 * MxModuleProfile folder under the application base directory. Vendor names come from the
 * bracketed part of the file names. Model and AT command lists come from nodes under
 * SupportModule, <model>/<action> or <model>/basic/<action>. Every lookup reparses its file
 * through ReadYamlRoot, and lookup failures are printed to the console, leaving an empty list or
 * string.
 */
using YamlDotNet.RepresentationModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;


namespace MxCellMgmtLib
{
    public class MxModuleProfile
    {
        private static string baseDir = AppDomain.CurrentDomain.BaseDirectory;
        static string folderPath = string.Format(@"{0}\MxModuleProfile", baseDir);
        /// <summary>
        /// Appends to the caller's list without clearing it. For "ModuleProfile[FN980].yml", '[' is
        /// at 13 and ']' at 19, so the distance is 6 and Substring(14, 5) gives "FN980". A file
        /// name without brackets gives Substring(0, -1), which throws out of this method.
        /// </summary>
        public static void GetSupportVendorList(ref List<string> vendorList)
        {
            var files = Directory.GetFiles(folderPath);
            foreach (var file in files)
            {
                string fileName = Path.GetFileName(file); //i.e. ModuleProfile[FN980].yml
                int bracketDistance = fileName.IndexOf(']') - fileName.IndexOf('[');
                fileName = fileName.Substring(fileName.IndexOf('[') + 1, bracketDistance - 1);

                vendorList.Add(fileName);
            }
        }
        public static void GetSupportModleList(string manufacturer, ref List<string> modelList)
        {
            modelList = new List<string>();
            try
            {
                var root = ReadYamlRoot(string.Format(@"{0}\ModuleProfile[{1}].yml", folderPath, manufacturer));

                var node = root["SupportModule"].AllNodes;
                List<YamlNode> nodeList = node.ToList();

                for (int i = 0; i < nodeList.Count; i++)
                {
                    // AllNodes yields the starting node and all its descendants. A YAML sequence
                    // prints as "[ ... ]", so this filter drops the container and keeps its scalar
                    // entries; it also drops any scalar that itself contains '['.
                    if (!nodeList[i].ToString().Contains('['))
                    {
                        modelList.Add(nodeList[i].ToString());
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Ex: {0}", e.Message);
            }

        }

        public static void GetAtCmdList(string manufacturer, string model, string action, ref List<string> cmdList)
        {
            cmdList = new List<string>();
            try
            {
                var root = ReadYamlRoot(string.Format(@"{0}\ModuleProfile[{1}].yml", folderPath, manufacturer));

                var node = root[model][action].AllNodes;
                List<YamlNode> nodeList = node.ToList();

                for (int i = 0; i < nodeList.Count; i++)
                {
                    if (!nodeList[i].ToString().Contains('['))
                    {
                        cmdList.Add(nodeList[i].ToString());
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Ex: {0}", e.Message);
            }
        }

        public static void GetBasicAtCmdList(string manufacturer, string model, string action, ref List<string> cmdList)
        {
            cmdList = new List<string>();
            try
            {
                var root = ReadYamlRoot(string.Format(@"{0}\ModuleProfile[{1}].yml", folderPath, manufacturer));

                var node = root[model]["basic"][action].AllNodes;
                List<YamlNode> nodeList = node.ToList();

                for (int i = 0; i < nodeList.Count; i++)
                {
                    if (!nodeList[i].ToString().Contains('['))
                    {
                        cmdList.Add(nodeList[i].ToString());
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Ex: {0}", e.Message);
            }
        }

        public static string GetBasicAtCmd(string manufacturer, string model, string action)
        {
            string cmd = string.Empty;
            try
            {
                var root = ReadYamlRoot(string.Format(@"{0}\ModuleProfile[{1}].yml", folderPath, manufacturer));

                var node = root[model]["basic"][action];
                cmd = node.ToString();
                // Strips the "[ " and "]" wrapper of a one-item sequence: "[ AT ]" becomes "AT ]",
                // then "AT ", then "AT" after Trim.
                cmd = cmd.Remove(0, 2);
                cmd = cmd.Remove(cmd.Length - 1).Trim();
            }
            catch (Exception e)
            {
                Console.WriteLine("Ex: {0}", e.Message);
            }

            return cmd;
        }

        /// <summary>
        /// Read or parse errors are only printed, which leaves the stream with no documents, so
        /// Documents[0] then throws. A root that is not a mapping throws InvalidCastException. The
        /// callers here catch both.
        /// </summary>
        public static YamlMappingNode ReadYamlRoot(string filePath)
        {
            YamlStream stream = new YamlStream();
            try
            {
                string fileText = "";
                using (StreamReader sr = new StreamReader(filePath))
                {
                    //读取
                    fileText = sr.ReadToEnd();
                }

                using (var input = new StringReader(fileText))
                {
                    //读取
                    stream.Load(input);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            return (YamlMappingNode)stream.Documents[0].RootNode;
        }
    }

}
