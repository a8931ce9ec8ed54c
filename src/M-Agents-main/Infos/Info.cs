/*
 * Loads an XML configuration file and flattens it into static tables: Info entries, ports with
 * their devices, a device-to-port index, driver text per device, and class lists. Load reads the
 * file. Reset rebuilds every table from InfoXml alone, so it picks up changes made in memory.
 * Reset fills new dictionaries and assigns them only at the end, so an exception midway leaves the
 * previous tables in place.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Devices;
using PortWrapper;

namespace Infos
{
    /// <summary>
    /// 配置信息，读取自 Info.xml
    /// </summary>
    public static class Info
    {
        #region 公共变量
        /// <summary>
        /// 配置文件路径
        /// </summary>
        public static string InfoFilePath = "";
        public static XmlDocument InfoXml = new XmlDocument();
        /// <summary>
        /// 根节点路径，如 "/M-Agents/"
        /// </summary>
        public static string root = "/";
        /// <summary>
        /// Info 节点下各项：名称 -> 文本
        /// </summary>
        public static Dictionary<string, string> InfoList = new Dictionary<string, string>();
        /// <summary>
        /// 设备 -> 所在端口名
        /// </summary>
        public static Dictionary<string, string> Device_Port_Index = new Dictionary<string, string>();
        /// <summary>
        /// 类别 -> 控件名
        /// </summary>
        public static Dictionary<string, List<string>> ClassList = new Dictionary<string, List<string>>();
        /// <summary>
        /// 设备 -> 驱动代码
        /// </summary>
        public static Dictionary<string, string> CodeList = new Dictionary<string, string>();
        #endregion

        /// <summary>
        /// 读取配置文件
        /// </summary>
        public static void Load(string path)
        {
            // The full path is kept so that a later Save writes to the same file even if the
            // working directory changes.
            InfoFilePath = Path.GetFullPath(path);
            InfoXml.Load(InfoFilePath);
            Reset();
        }

        /// <summary>
        /// 从 InfoXml 重新读取各列表
        /// </summary>
        public static void Reset()
        {
            root = "/" + InfoXml.DocumentElement.Name + "/";
            Dictionary<string, string> infoList = new Dictionary<string, string>();
            foreach (XmlNode node in InfoXml.SelectNodes(root + "Info/*"))
            {
                // If an element name is repeated, the last one's text wins.
                infoList[node.Name] = node.InnerText;
            }
            Dictionary<string, Port> portList = new Dictionary<string, Port>();
            Dictionary<string, string> device_Port_Index = new Dictionary<string, string>();
            Dictionary<string, string> codeList = new Dictionary<string, string>();
            foreach (XmlElement p in InfoXml.SelectNodes(root + "Port"))
            {
                Port port = new Port(p.GetAttribute("Name"));
                foreach (XmlElement d in p.SelectNodes("Device"))
                {
                    string device = d.GetAttribute("Name");
                    // A device listed under two ports ends up mapped to the last one in the index.
                    port.DeviceList[device] = new Device(Split(d.GetAttribute("Read")));
                    device_Port_Index[device] = port.PortName;
                    // Driver files are looked up as DriverPath\device. Without DriverPath the path
                    // is empty, File.Exists returns false, and the device gets no code entry.
                    string driver = infoList.ContainsKey("DriverPath") ? infoList["DriverPath"] + "\\" + device : "";
                    if (File.Exists(driver)) codeList[device] = File.ReadAllText(driver);
                }
                portList[port.PortName] = port;
            }
            Dictionary<string, List<string>> classList = new Dictionary<string, List<string>>();
            foreach (XmlElement c in InfoXml.SelectNodes(root + "Class"))
            {
                classList[c.GetAttribute("Name")] = Split(c.InnerText);
            }
            InfoList = infoList;
            Port.PortList = portList;
            Device_Port_Index = device_Port_Index;
            CodeList = codeList;
            ClassList = classList;
        }

        /// <summary>
        /// Trims each entry and drops empty ones, so "a, b,,c " gives a, b and c.
        /// </summary>
        private static List<string> Split(string list)
        {
            return list.Split(',').Select(s => s.Trim()).Where(s => s != "").ToList();
        }
    }
}
