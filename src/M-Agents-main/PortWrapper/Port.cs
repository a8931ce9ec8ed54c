/*
 * Holds one configured port's name and its devices by name. The static PortList maps names to
 * ports, and Info.Reset replaces it on every reload.
 */
using System.Collections.Generic;
using Devices;

namespace PortWrapper
{
    /// <summary>
    /// 端口配置：端口名及其设备（只保存配置，不打开端口）
    /// </summary>
    public class Port
    {
        /// <summary>
        /// 端口名 -> 端口
        /// </summary>
        public static Dictionary<string, Port> PortList = new Dictionary<string, Port>();
        public string PortName;
        /// <summary>
        /// 设备名 -> 设备
        /// </summary>
        public Dictionary<string, Device> DeviceList = new Dictionary<string, Device>();

        public Port(string portName)
        {
            PortName = portName;
        }
    }
}
