/*
 * A settings object whose public get/set properties have the shape System.Text.Json serializes. It
 * holds which images are selected, with their file names, contents, lengths and CRC16 values, plus
 * a configuration table, a Bluetooth address range, option flags, port and baud settings and
 * calibration limits. Property initializers supply the defaults for any value not set. cfgfile
 * gives the settings file path in the application base directory and is marked to stay out of the
 * JSON.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WriteLineTest
{
    /// <summary>
    /// 系统参数类，未加密存储
    /// </summary>
    [Serializable]
    public class SystemParam
    {
        // 预留设置项目选中状态，defalut为初始值
        public bool IsAppSelected { get; set; }
        /// <summary>
        /// The name, bytes, length and CRC are separate properties that nothing here derives from
        /// one another, so whatever fills them must keep them consistent.
        /// </summary>
        public string AppFileName { get; set; }
        public byte[] AppFileBuff { get; set; }
        public int AppFileLength { get; set; }
        public int AppFileCRC16 { get; set; }

        public bool IsUserSelected { get; set; }
        public string UserFileName { get; set; }
        public byte[] UserFileBuff { get; set; }
        public int UserFileLength { get; set; }
        public int UserFileCRC16 { get; set; }
        public string UserStartAddr { get; set; }

        public bool IsOTPEfuseSelected { get; set; }
        public string OTPEfuseFileName { get; set; }
        public byte[] OTPEfuseFileBuff { get; set; }
        public int OTPEfuseFileLength { get; set; }
        public int OTPEfuseFileCRC16 { get; set; }
        public string OTPEfuseOffsetAddr { get; set; }

        public bool IsCfgSelected { get; set; }
        public string CfgFileName { get; set; }
        public List<DataGridInfo>? CfgFileData { get; set; }

        public string ExcelFileName { get; set; }

        // MAC地址范围（Excel模式下取自Excel文件）
        public byte[]? BlueToothStartAddr { get; set; }
        /// <summary>
        /// Raw address bytes; SystemBluetoothAddress.ToValue turns a 6-byte array into a number and
        /// returns 0 for null or any other length.
        /// </summary>
        public byte[]? BlueToothEndAddr { get; set; }
        public byte[]? BlueToothCurrAddr { get; set; }
        public bool IsUseExcelMac { get; set; }

        // 其他设置项目 
        public bool IsJTAGSWD { get; set; }
        public bool IsReadProtec { get; set; }
        public bool IsFreqCalib { get; set; }
        public bool IsMacAddr { get; set; }
        public bool IsEarseFlash { get; set; }
        public bool IsSwBoot { get; set; }

        public List<UCInformation> UCInform { get; set; } = new List<UCInformation>();
        public int PortNum { get; set; } = 8;
        public int Baudrate { get; set; } = 115200;

        // 校准
        public short FreqOffset { get; set; } = 60;     // 目标频偏值
        /// <summary>
        /// Held as sbyte, so both limits are confined to -128 through 127.
        /// </summary>
        public sbyte MinRSSI { get; set; } = -80;       // 最小接收信号强度（单位：dBm）
        public sbyte MaxRSSI { get; set; } = -30;       // 最大接收信号强度（单位：dBm）

        public string DonglePort { get; set; } = string.Empty;
        [JsonIgnore]
        public string cfgfile = AppDomain.CurrentDomain.BaseDirectory + "SysParam.cfg";
    }
}
