using System;
using System.Text;
using System.Windows;
using System.ComponentModel;
using GalmeTec;

namespace WriteLineTest
{
    /// <summary>
    /// DataGrid的数据
    /// </summary>
    public class DataGridInfo: ViewModeBase
    {
        /// <summary>
        /// 区域号
        /// 面板上其它的类型（如：略焦窗长度）的值，Section值为-1
        /// </summary>
        public int Section { get; set; }

        /// <summary>
        /// 是否选中（导入MPTL文件时使用）
        /// </summary>
        public bool IsSelected { get; set; }

        /// <summary>
        /// MPTL文件导入问题，使用一个唯一且固定的值表示一种类型的DataGridInfo
        /// 特指是导入/解析工具时，自行添加的DataGridInfo项
        /// </summary>
        public int Tag { get; set; }

        public string Name { get; set; } = string.Empty;

        public string Value { get; set; } = string.Empty;

        public string Description { get; set; } = string.Empty;

        public TYPE Type { get; set; }

        // 根据数据类型转换数据
        public static object? Conv(TYPE type, string value)
        {
            object? result = null;
            if (string.IsNullOrEmpty(value))
            {
                return result;
            }
            switch (type)
            {
                case TYPE.BD_ADDR:
                    result = FentaNixNVDS.HexStrToBytes(value);
                    break;
                case TYPE.STRING:
                    result = value;
                    break;
                case TYPE.BOOL:
                    result = value.ToLower().Equals("true");
                    break;
                case TYPE.ARRAY:
                    result = FentaNixNVDS.HexStrToBytes(value);
                    break;
                case TYPE.NUMBER:
                    {
                        if (int.TryParse(value, out int num))
                        {
                            result = (byte)num;
                        }
                        else
                        {
                            result = 0;
                        }
                    }
                    break;
                case TYPE.BYTE:
                    if(!StrToNumber(value, out result, "BYTE"))
                    {
                        result = null;
                    }
                    break;
                case TYPE.INT16:
                    if (!StrToNumber(value, out result, "INT16"))
                    {
                        result = null;
                    }
                    break;
                case TYPE.UINT16:
                    if (!StrToNumber(value, out result, "UINT16"))
                    {
                        result = null;
                    }
                    break;
                case TYPE.INT32:
                    if (!StrToNumber(value, out result, "INT32"))
                    {
                        result = null;
                    }
                    break;
                case TYPE.UINT32:
                    if (!StrToNumber(value, out result, "UINT32"))
                    {
                        result = null;
                    }
                    break;
                case TYPE.INT64:
                    if (!StrToNumber(value, out result, "INT64"))
                    {
                        result = null;
                    }
                    break;
                case TYPE.UINT64:
                    if (!StrToNumber(value, out result, "UINT64"))
                    {
                        result = null;
                    }
                    break;
                case TYPE.FLOAT:
                    if (!StrToNumber(value, out result, "FLOAT"))
                    {
                        result = null;
                    }
                    break;
                case TYPE.DOUBLE:
                    if (!StrToNumber(value, out result, "DOUBLE"))
                    {
                        result = null;
                    }
                    break;
                default:
                    break;
            }
            return result;
        }

        private static bool StrToNumber(string str, out object? val, string format = "UInt32")
        {
            str = str.ToLower().Trim();
            val = null;
            int fromBase = 10;
            if (str.ToLower().StartsWith("0x", StringComparison.CurrentCultureIgnoreCase))
            {
                fromBase = 16;
            }
            try
            {
                switch (format.ToLower())
                {
                    case "byte":
                        val = new byte[] { Convert.ToByte(str, fromBase) };
                        break;
                    case "int16":
                        val = BitConverter.GetBytes(Convert.ToInt16(str, fromBase));
                        break;
                    case "uint16":
                        val = BitConverter.GetBytes(Convert.ToUInt16(str, fromBase));
                        break;
                    case "int32":
                        val = BitConverter.GetBytes(Convert.ToInt32(str, fromBase));
                        break;
                    case "uint32":
                        val = BitConverter.GetBytes(Convert.ToUInt32(str, fromBase));
                        break;
                    case "int64":
                        val = BitConverter.GetBytes(Convert.ToInt64(str, fromBase));
                        break;
                    case "uint64":
                        val = BitConverter.GetBytes(Convert.ToUInt64(str, fromBase));
                        break;
                    case "float":
                        val = BitConverter.GetBytes(Convert.ToSingle(str));
                        break;
                    case "double":
                        val = BitConverter.GetBytes(Convert.ToDouble(str));
                        break;
                    default:
                        return false;
                }
                return true;
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// 帧的类型
    /// </summary>
    public enum FRAME_TYPE
    {
        /// <summary>
        /// 链路控制帧
        /// </summary>
        LINK = 0,

        /// <summary>
        /// 标准命令帧
        /// </summary>
        STANDARD = 2,
    }

    /// <summary>
    /// 标准命令/响应帧
    /// </summary>
    public enum FRAME_STANDARD_CMD
    {
        /// <summary>
        /// 读ID命令
        /// </summary>
        READ_ID_CMD = 0x01,

        /// <summary>
        /// 读RF寄存器命令
        /// </summary>
        READ_REGISTER_CMD = 0x0D,

        /// <summary>
        /// 载入Patch
        /// </summary>
        LOAD_PATCH_CMD_DISABLE_WDT = 0x0E, // or LOAD_PATCH_RSP_DISABLE_WDT

        /// <summary>
        /// 写Flash的状态寄存器
        /// </summary> 
        LOAD_PATCH_CMD_SET_SW_STATUS = 0x0E, // or LOAD_PATCH_RSP_SET_SW_STATUS

        /// <summary>
        /// 读Flash信息
        /// </summary> 
        READ_FLASH_INFO_CMD = 0x95,//or READ_FLASH_STATUS_RSP

        /// <summary>
        /// 读Flash的状态寄存器
        /// </summary> 
        READ_FLASH_STATUS_CMD = 0x95,//or READ_FLASH_STATUS_RSP

        /// <summary>
        /// 写Flash使能
        /// </summary> 
        WRITE_FLASH_ENABLE_CMD = 0x95,//or WRITE_FLASH_STATUS_RSP

        /// <summary>
        /// 写Flash的状态寄存器
        /// </summary> 
        WRITE_FLASH_STATUS_CMD = 0x95,//or WRITE_FLASH_STATUS_RSP

        /// <summary>
        /// 校验使能
        /// </summary> 
        VERIFY_ENABLE_CMD = 0x08,

        /// <summary>
        /// 写Boost命令
        /// </summary>
        WRITE_BOOST_CMD = 0x06,

        /// <summary>
        /// 写分区命令
        /// </summary>
        WRITE_PART_CMD = 0x0C,

        /// <summary>
        /// 写命令
        /// </summary>
        WRITE_CMD = 0x03,

        /// <summary>
        /// 读分区命令
        /// </summary>
        READ_PART_CMD = 0x0B,

        /// <summary>
        /// 读命令
        /// </summary>
        READ_CMD = 0x02,

        /// <summary>
        /// 擦除命令
        /// </summary>
        ERASE_CMD = 0x00,

        /// <summary>
        /// 计算CRC16
        /// </summary>
        READ_CRC16_CMD = 0x97,

        /// <summary>
        /// 重启命令
        /// </summary>
        REBOOT_CMD = 0x05,

        /// <summary>
        /// 安全解锁命令
        /// </summary>
        SECURE_UNLOCK_CMD = 0x16,

        /// <summary>
        /// 关闭JTAG和SWD端口命令
        /// </summary>
        CLOSE_JTAG_SWD_PORT_CMD = 0x10,

        /// <summary>
        /// 开启读出保护命令
        /// </summary>
        ENABLE_ROP_CMD = 0x11,
    }

    /// <summary>
    /// 标准命令/响应帧
    /// </summary>
    public enum FRAME_STANDARD_RSP
    {
        /// <summary>
        /// 读ID响应
        /// </summary>
        READ_ID_RSP = 0x01,

        /// <summary>
        /// 读RF寄存器响应
        /// </summary>
        READ_REGISTER_RSP = 0x0D,

        /// <summary>
        /// 禁用WDT响应
        /// </summary>
        LOAD_PATCH_RSP_DISABLE_WDT = 0x0E,

        /// <summary>
        /// 写Flash的状态寄存器
        /// </summary> 
        LOAD_PATCH_RSP_SET_SW_STATUS = 0x0E,

        /// <summary>
        /// 读Flash信息
        /// </summary> 
        READ_FLASH_INFO_RSP = 0x95,

        /// <summary>
        /// 读Flash的状态寄存器
        /// </summary> 
        READ_FLASH_STATUS_RSP = 0x95,

        /// <summary>
        /// 写Flash使能
        /// </summary> 
        WRITE_FLASH_ENABLE_RSP = 0x95,

        /// <summary>
        /// 写Flash的状态寄存器
        /// </summary> 
        WRITE_FLASH_STATUS_RSP = 0x95,

        /// <summary>
        /// 校验使能响应
        /// </summary>
        VERIFY_ENABLE_RSP = 0x08,

        /// <summary>
        /// 写Boost响应
        /// </summary>
        WRITE_BOOST_RSP = 0x06,

        /// <summary>
        /// 写分区响应
        /// </summary>
        WRITE_PART_RSP = 0xC,

        /// <summary>
        /// 写响应
        /// </summary>
        WRITE_RSP = 0x3,

        /// <summary>
        /// 读分区响应
        /// </summary>
        READ_PART_RSP = 0x0B,

        /// <summary>
        /// 读响应
        /// </summary>
        READ_CMD_RSP = 0x02,

        /// <summary>
        /// 擦除响应
        /// </summary>
        ERASE_CMD_RSP = 0x00,

        /// <summary>
        /// 计算CRC响应
        /// </summary>
        READ_CRC16_RSP = 0x97,

        /// <summary>
        /// 重启响应
        /// </summary>
        REBOOT_RSP = 0x05,

        /// <summary>
        /// 安全解锁响应
        /// </summary>
        SECURE_UNLOCK_RSP = 0x16,

        /// <summary>
        /// 关闭JTAG和SWD端口响应
        /// </summary>
        CLOSE_JTAG_SWD_PORT_RSP = 0x10,

        /// <summary>
        /// 开启读出保护响应
        /// </summary>
        ENABLE_ROP_RSP = 0x11,
    }

    /// <summary>
    /// 链路控制命令
    /// </summary>
    public enum FRAME_LINK_CMD
    {
        /// <summary>
        /// SLIP编码
        /// </summary>
        SLIP_SEQ = 0xDBDE,

        /// <summary>
        /// 同步命令
        /// </summary>
        LINK_RESET = 0x0001,

        /// <summary>
        /// 超高速命令
        /// </summary>
        SET_BAUDRATE = 0x3
    }

    /// <summary>
    /// 链路控制响应
    /// </summary>
    public enum FRAME_LINK_RSP
    {
        /// <summary>
        /// 同步响应
        /// </summary>
        LINK_RESET_RSP = 0x1,

        /// <summary>
        /// 超高速响应
        /// </summary>
        SET_BAUDRATE_RSP = 0x3
    }

    /// <summary>
    /// Flash的片选方式:片内|片外|自动
    /// </summary>
    public enum FLASH_CS
    {
        /// <summary>
        /// 默认使用片内Flash
        /// </summary>
        INNER = 0x00,

        /// <summary>
        /// 使用片外Flash
        /// </summary>
        EXTERNAL = 0x01,

        /// <summary>
        /// 自动
        /// </summary>
        AUTO = 0xFF,
    }

    /// <summary>
    /// Flash的带宽:单线|双线
    /// </summary>
    public enum FLASH_WIDTH
    {
        /// <summary>
        /// 单线模式
        /// </summary>
        SINGLE_LANE = 0x01,

        /// <summary>
        /// 双线模式
        /// </summary>
        DOUBLE_LANES = 0x02,
    }

    /// <summary>
    /// Flash的时钟
    /// </summary>
    public enum FLASH_CLOCK
    {
        /// <summary>
        /// 主频的二分频:1M
        /// </summary>
        Hz_1M = 1000000,

        /// <summary>
        /// 主频:2M
        /// </summary>
        Hz_2M = 2000000,

        /// <summary>
        /// 主频的二倍频:4M
        /// </summary>
        Hz_4M = 4000000,

        /// <summary>
        /// 主频的四倍频:8M
        /// </summary>
        Hz_8M = 8000000,
    }

    /// <summary>
    /// 是否自动校验
    /// </summary>
    public enum VERIFY_SET
    {
        /// <summary>
        /// 禁用
        /// </summary>
        DISABLE = 0,

        /// <summary>
        /// 使能
        /// </summary>
        ENABLE = 1,
    }
    /// <summary>
    /// 擦除Flash的循环
    /// </summary>
    public enum FLASH_OPERATION_PARAM
    {
        /// <summary>
        /// 正常的擦除操作
        /// </summary>
        NORMAL_OPERATION = 0,
        NOT_USED = 1,

        /// <summary>
        /// ISP命令下，不会擦除Flash
        /// </summary>
        ISP_NOT_ERASE_FLASH = 2,
    }
    #region 命令帧发送/接收超时类别
    /// <summary>
    /// 表示当前帧是什么类型的命令
    /// </summary>
    public enum CmdEvent
    {
        NULL = 0,
        GETID = 1,
        ERASE = 2,
        DOWNLOAD = 3,
        READ = 4
    }
    #endregion

    /// <summary>
    /// ALPHA中现有（分区）文件类型
    /// </summary>
    public enum FILE_TYPE
    {
        APP = 0x00,

        /*用于ALPHA*/
        CFG = 0x01,
        USER = 0x02,
        OTP_EFUSE = 0x03,
    }
    /// <summary>
    /// 合并文件型
    /// </summary>
    public enum PART_TYPE
    {
        APP = 0x60,
        USER = 0x04,
        CFG = 0x62
    }
    /// <summary>
    /// NVDS/MPTL
    /// </summary>
    public enum TYPE
    {
        /// <summary>
        /// 6字节蓝牙地址
        /// </summary>
        BD_ADDR = 0x00,//!<6ֽbd address

        /// <summary>
        /// 变长字符串（不超过255字节的字符串）
        /// </summary>
        STRING = 0x01,//!< variable length string

        /// <summary>
        /// 1个字节的数字(0~255)
        /// </summary>
        NUMBER = 0x02,

        /// <summary>
        /// 变长的数字数组(关键应用：蓝牙私钥)
        /// </summary>
        ARRAY = 0x03,//!< variable legnth numeber array

        /// <summary>
        /// 布尔值
        /// </summary>
        BOOL = 0x04,//!< bool value true or false
        BYTE = 0x05,
        INT16 = 0x06,
        UINT16 = 0x07,
        INT32 = 0x08,
        UINT32 = 0x09,
        INT64 = 0x0a,
        UINT64 = 0x0b,

        /// <summary>
        /// 单浮点数（ALPHA、ARGO使用该定义）
        /// </summary>
        FLOAT = 0x0C,

        /// <summary>
        /// 双浮点数（SIRIUS使用该定义）
        /// </summary>
        DOUBLE = 0x0D
    }
}
