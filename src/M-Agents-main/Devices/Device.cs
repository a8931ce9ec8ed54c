/*
 * Holds the names one configured device reads, as parsed by Info from a comma list.
 */
using System.Collections.Generic;

namespace Devices
{
    /// <summary>
    /// 设备配置：读取的控件（只保存配置，不连接设备）
    /// </summary>
    public class Device
    {
        public List<string> ReadControlList;

        public Device(List<string> readControlList)
        {
            ReadControlList = readControlList;
        }
    }
}
