/*
 * Defines the integer codes of a framed serial protocol: frame types, link-level and standard
 * command codes with their response codes, and the values for flash operation modes, verification,
 * partitions, file kinds, flash lane width, chip select, clock rate and UI configuration slots.
 * Every response enum repeats its command enum value for value. Several standard names share one
 * value, so code that maps a number back to a name cannot tell those commands apart.
 */
namespace BradeTor
{
    /// <summary>
    /// Only 0 and 2 are named; casting 1 to this type yields a value with no name.
    /// </summary>
    public enum FRAME_TYPE : int
    {
        LINK = 0x00,
        STANDARD = 0x02
    }

    public enum FRAME_LINK_CMD : int
    {
        SLIP_SEQ = 0xDBDE,
        LINK_RESET = 0x0001,
        SET_BAUDRATE = 0x0003,
    }

    /// <summary>
    /// Each response code equals the code of the command it answers, such as LINK_RESET_RSP and
    /// LINK_RESET, both 0x0001.
    /// </summary>
    public enum FRAME_LINK_RSP : int
    {
        LINK_RESET_RSP = 0x0001,
        SET_BAUDRATE_RSP = 0x0003,
    }

    public enum FRAME_STANDARD_CMD : int
    {
        READ_ID_CMD = 0x0001,
        /// <summary>
        /// Both patch names are 0x000E, so Enum.ToString on that value may return either one, and a
        /// switch cannot list both as separate cases.
        /// </summary>
        LOAD_PATCH_CMD_DISABLE_WDT = 0x000E,
        LOAD_PATCH_CMD_SET_SW_STATUS = 0x000E,
        /// <summary>
        /// Four flash names share 0x0095 and have the same ambiguity as the 0x000E pair.
        /// </summary>
        READ_FLASH_INFO_CMD = 0x0095,
        READ_FLASH_STATUS_CMD = 0x0095,
        WRITE_FLASH_ENABLE_CMD = 0x0095,
        WRITE_FLASH_STATUS_CMD = 0x0095,
        VERIFY_ENABLE_CMD = 0x0008,
        WRITE_BOOST_CMD = 0x0006,
        WRITE_PART_CMD = 0x000C,
        WRITE_CMD = 0x0003,
        READ_PART_CMD = 0x000B,
        READ_CMD = 0x0002,
        /// <summary>
        /// Because ERASE_CMD is 0, it is also default(FRAME_STANDARD_CMD), so a field of this type
        /// that was never assigned reads as ERASE_CMD.
        /// </summary>
        ERASE_CMD = 0x0000,                                  // flash操作
        READ_CRC16_CMD = 0x0097,
        REBOOT_CMD = 0x0005,
        SECURE_UNLOCK_CMD = 0x0016,                          // 安全解锁
        CLOSE_JTAG_SWD_PORT_CMD = 0x0010,                    // 关闭JTAG/SWD端口
        ENABLE_ROP_CMD = 0x0011,                             // 使能读保护
    }

    public enum FRAME_STANDARD_RSP : int
    {
        READ_ID_RSP = 0x0001,
        LOAD_PATCH_RSP_DISABLE_WDT = 0x000E,
        LOAD_PATCH_RSP_SET_SW_STATUS = 0x000E,
        READ_FLASH_INFO_RSP = 0x0095,
        READ_FLASH_STATUS_RSP = 0x0095,
        WRITE_FLASH_ENABLE_RSP = 0x0095,
        WRITE_FLASH_STATUS_RSP = 0x0095,
        VERIFY_ENABLE_RSP = 0x0008,
        WRITE_BOOST_RSP = 0x0006,
        WRITE_PART_RSP = 0x000C,
        WRITE_RSP = 0x0003,
        READ_PART_RSP = 0x000B,
        READ_CMD_RSP = 0x0002,
        /// <summary>
        /// ERASE_CMD_RSP is 0 and is therefore the default value of this enum.
        /// </summary>
        ERASE_CMD_RSP = 0x0000,                              // flash操作
        READ_CRC16_RSP = 0x0097,
        REBOOT_RSP = 0x0005,
        SECURE_UNLOCK_RSP = 0x0016,                          // 安全解锁
        CLOSE_JTAG_SWD_PORT_RSP = 0x0010,                    // 关闭JTAG/SWD端口
        ENABLE_ROP_RSP = 0x0011,                             // 使能读保护
    }

    public enum FLASH_OPERATION_PARAM : int
    {
        NORMAL_OPERATION = 0,
        NOT_USED = 1,
        ISP_NOT_ERASE_FLASH = 2,
    }

    public enum VERIFY_SET : int
    {
        DISABLE = 0,                          // 关闭校验
        ENABLE = 1,                           // 使能校验
    }

    public enum PART_TYPE : int
    {
        /// <summary>
        /// The values are not consecutive; any integer other than 4, 96 or 98 cast to this type has
        /// no name. USER here is 4, while FILE_TYPE.USER is 2, so casting between the two enums
        /// does not map USER to USER.
        /// </summary>
        USER = 4,                                     // User Data
        APP = 96,                                     // App code
        CFG = 98,                                     // Cfg
    }

    public enum FILE_TYPE : int
    {
        /// <summary>
        /// Later members number on from here (CFG 1, USER 2, OTP_EFUSE 3), so inserting a member
        /// shifts every value after it.
        /// </summary>
        APP = 0,                   // BIN格式  App code
        CFG,                       // XML格式  Cfg
        USER,                      // BIN格式  User Data
        OTP_EFUSE,                 // Excel格式 OTP EFUSE
    }

    public enum FLASH_WIDTH : int
    {
        /// <summary>
        /// Each value equals its lane count.
        /// </summary>
        SINGLE_LANE = 1,              // SPIQ single lane
        DOUBLE_LANES = 2,             // SPIQ dual lanes
    }

    public enum FLASH_CS : int
    {
        INNER = 0,                    // flash cs signal as internal
        EXTERNAL = 1,                 // flash cs signal as external
        AUTO = 0xFF,                  // 自动识别
    }

    // flash OPI时钟
    public enum FLASH_CLOCK : int
    {
        /// <summary>
        /// The values are frequencies in hertz, such as Hz_4M = 4,000,000, and all of them fit in
        /// int.
        /// </summary>
        Hz_1M = 1000000,
        Hz_2M = 2000000,
        Hz_4M = 4000000,
        Hz_8M = 8000000,
    }

    public enum UI_CONFIG : int
    {
        /// <summary>
        /// Implicit numbering runs from AppFile 0 to UseExcelMac 15; Other is set apart at 255.
        /// </summary>
        AppFile = 0,
        CfgFile,
        UserFile,
        UserFileStartAddr,
        OTPEfuseFile,
        OTPEfuseStartAddr,
        Baudrate,
        BlueToothStartAddr,
        BlueToothEndAddr,
        BlueToothCurrAddr,
        JtagSWD,
        ReadProtect,
        FreqCalib,
        EarseFlash,
        MacAddr,
        UseExcelMac,         // 使用Excel中的MAC地址
        Other = 255,
    }
}
