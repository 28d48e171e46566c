/*
 * Runs the downloader from the command line. App's constructor turns the arguments into flag/value
 * pairs and passes them to CDownload.Load, which applies each flag in order to the shared
 * WorkOnBoards settings and to one ucDownloadPort. Load then starts a single download, erase, read
 * or ID run. Every outcome is written to the console as one JSON object with a result and a
 * reason, and a failing flag stops processing before anything starts. Firmware files are read
 * through FirmwareFile and their CRC16 is taken by the board's chip object. .cfg files are JSON
 * lists of DataGridInfo loaded through AppSettings, which can also store settings wrapped in DES.
 */
using Newtonsoft.Json;
using System;
using BradeTor;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Text.Json.Serialization;
using System.Windows;
using System.IO;
using static WriteLineTest.App;
using Path = System.IO.Path;

namespace WriteLineTest
{
    public partial class App : Application
    {
        /// <summary>
        /// Holds one command-line flag and the value that followed it. Data stays null for a flag
        /// given without a value.
        /// </summary>
        public class CmdArgs
        {
            public string? Parm { get; set; }
            public string? Data { get; set; }

            public override string ToString()
            {
                return Parm + " " + Data;
            }
        }
        /// <summary>
        /// GetConsoleArgs fills this once, before Load reads it.
        /// </summary>
        public static List<CmdArgs> argPrm = new List<CmdArgs>();
        public static CDownload Download = new CDownload();
        public App()
        {
            // By the time the constructor returns, Load has applied every flag and, if a command
            // was chosen, called StartDownload.
            GetConsoleArgs();
            Download.Load(argPrm);
        }
        void GetConsoleArgs()
        {
            // args[0] is the program path. It does not start with '-' and no flag precedes it, so
            // the loop ignores it.
            string[] args = Environment.GetCommandLineArgs();
            // Fewer than two entries means there are no user arguments, so argPrm stays empty and
            // Load returns at once.
            if (args == null || args.Length < 2)
            {
                return;
            }
            CmdArgs? temp = null;
            foreach (var item in args)
            {
                // Every token starting with '-' opens a new entry, so a value that begins with '-'
                // becomes a flag instead of a value.
                if (item.StartsWith("-"))
                {
                    temp = new CmdArgs() { Parm = item };
                    argPrm.Add(temp);
                }
                else if (temp != null)
                {
                    // A later bare token replaces the earlier one, so '-s COM3 COM4' stores COM4.
                    // Tokens before the first flag are dropped.
                    temp.Data = item;
                }
            }
        }
    }

    /// <summary>
    /// One row of the -h table; the first row added to the list is the column header.
    /// </summary>
    public struct SHelpCmd
    {
        public string opCode { get; set; }
        public string example { get; set; }
        public string description { get; set; }
        public SHelpCmd(string opCode, string example, string description)
        {
            this.opCode = opCode;
            this.example = example;
            this.description = description;
        }
    }
    /// <summary>
    /// Load installs a fresh instance with every field an empty array on the board before handling
    /// any flag.
    /// </summary>
    public class flash_device_info
    {
        public byte[] product_key { get; set; } = new byte[0];
        public byte[] device_name { get; set; } = new byte[0];
        public byte[] device_secret { get; set; } = new byte[0];
        public byte[] mode { get; set; } = new byte[0];
        public byte[] hardware_version { get; set; } = new byte[0];
        public byte[] crc16 { get; set; } = new byte[0];

    }

    /// <summary>
    /// Log serializes this as a JSON object with result and reason keys. Load and its handlers
    /// write FAIL, SUCCESS, START, RUN or Alarm as the result.
    /// </summary>
    public struct OMResult
    {
        public string result;
        public string reason;

        public OMResult(string result, string reason)
        {
            this.result = result;
            this.reason = reason;
        }

    }
    /// <summary>
    /// Turns the flag list into settings and starts the run. WorkOnBoards statics are shared
    /// settings, while ucDown.Board holds this port's own lists, buffers and state.
    /// </summary>
    public class CDownload
    {
        /// <summary>
        /// With -1, Win32 AttachConsole attaches to the parent process's console, so Console output
        /// reaches the window the program was started from.
        /// </summary>
        [DllImport("Kernel32.dll", EntryPoint = "AttachConsole", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern void AttachConsole(int dwProcessId);
        List<SHelpCmd> listHelpCmd = new List<SHelpCmd>();

        /// <summary>
        /// The single port control that every command drives; Load numbers it 1 with SetNO.
        /// </summary>
        ucDownloadPort ucDown = new ucDownloadPort();
        public CDownload()
        {
            //SHelpCmd
            listHelpCmd.Add(new SHelpCmd("Command code", "Example", "Description"));
            listHelpCmd.Add(new SHelpCmd("-h | -help", "-h", "View command line and usage"));
            listHelpCmd.Add(new SHelpCmd("-v | -version", "-v", "Software version"));
            listHelpCmd.Add(new SHelpCmd("-s | -serial", "-s COM5", "Specific serial port [COM5]"));
            listHelpCmd.Add(new SHelpCmd("-b | -baudrate", "-b 115200", "Specific baudrate [115200]"));
            listHelpCmd.Add(new SHelpCmd("-j | -jtag", "-jtag", "Disable JTAG and SWD"));
            listHelpCmd.Add(new SHelpCmd("-e | -erase", "-erase", "Erase Internal Flash (excluding FT)"));
            listHelpCmd.Add(new SHelpCmd("-i | -info", "-info", "Get chip info"));
            listHelpCmd.Add(new SHelpCmd("-rop", "-rop", "Read Protect"));                          //Read Protect
            listHelpCmd.Add(new SHelpCmd("-swboot", "-swboot", "Software Boot"));                   //Software Boot
            listHelpCmd.Add(new SHelpCmd("-reboot", "-reboot", "App Reboot"));                   //App Reboot
            listHelpCmd.Add(new SHelpCmd("-appfile", "-appfile .\\APP.bin", "APP file path (default: .\\APP.bin)"));
            listHelpCmd.Add(new SHelpCmd("-userfile", "-userfile .\\USER.bin", "USER file path (default: .\\USER.bin)"));
            listHelpCmd.Add(new SHelpCmd("-cfgfile", "-cfgfile .\\configInfo.cfg", "CFG file path (default: .\\configInfo.cfg)"));
            listHelpCmd.Add(new SHelpCmd("-otpefusefile", "-otpefusefile .\\otpefuse.bin", "OTP or Efuse file path (default: .\\otpefuse.bin)"));
            listHelpCmd.Add(new SHelpCmd("-appaddress", "-appaddress 0", "APP file address (default: 0)"));
            listHelpCmd.Add(new SHelpCmd("-useraddress", "-useraddress 0", "user file address (default: 0)"));
            listHelpCmd.Add(new SHelpCmd("-cfgaddress", "-cfgaddress 0", "CFG file address (default: 0)"));
            listHelpCmd.Add(new SHelpCmd("-otpefuseoffset", "-otpefuseoffset 0", "OTP or EFUSE file offset address (default: 0)"));

            listHelpCmd.Add(new SHelpCmd("-bluetooth", "-bluetooth 112233445566", "Bluetooth address，Small end mode [112233445566]"));
            listHelpCmd.Add(new SHelpCmd("-conftag", "-conftag 1,BD_ADDR,11:22:33:44:55:66", "Bluetooth address，Small end mode [112233445566]"));
            listHelpCmd.Add(new SHelpCmd("-conftag",
                "-conftag 2,STRING,Y1MO240528042000001",
                "Set CONF section of config area, tag = 2, datatype = STRING, value = Y1MO240528042000001"));
            listHelpCmd.Add(new SHelpCmd("-conftag",
                "-nvdstag 3,ARRAY,3141592653589793",
                "Set CONF section of config area, tag = 3, datatype = ARRAY, value = 3141592653589793"));

            listHelpCmd.Add(new SHelpCmd("-nvdstag",
                "-nvdstag 104,BOOL,True",
                "Set NVDS section of config area, tag = 104, datatype = BOOL, value=True"));

            listHelpCmd.Add(new SHelpCmd("-read",
                "-read 0x4000,0x1000,D:\\work\\read.bin",
                "Read area, startAdress = 0x4000, dataLengthe = 0x1000, filePath=D:\\work\\read.bin"));
        }
        /// <summary>
        /// Flags are applied in the order given. Setting flags only store values, command flags set
        /// cmdEvent, and the last command flag wins, so '-erase -info' runs GETID. -h and -v print
        /// and return, and any FAIL returns with nothing started.
        /// </summary>
        public void Load(List<CmdArgs> args)
        {
            // Attaching first means every later Console.WriteLine, including help and JSON
            // results, reaches the parent console.
            AttachConsole(-1);
            if (args.Count == 0)
            {
                return;
            }
            ucDown.Board.userInfo = new flash_device_info();
            WorkOnBoards.languageType = "en-US";
            var param = string.Empty;
            object? temp = null;
            for (int i = 0; i < args.Count; i++)
            {
                // Parm is set on every entry by GetConsoleArgs, and lowering it makes flag
                // matching case-insensitive.
                param = args[i].Parm.ToLower();
                switch (param)
                {
                    case "-help":
                    case "-h":
                        Console.WriteLine($"Options:");
                        for (int cmdIndex = 0; cmdIndex < listHelpCmd.Count; cmdIndex++)
                        {
                            // Columns are padded left-aligned to 15 and 35 characters and then
                            // separated by tabs.
                            Console.WriteLine($"{listHelpCmd[cmdIndex].opCode, -15}\t{listHelpCmd[cmdIndex].example, -35}\t{listHelpCmd[cmdIndex].description}");
                        }
                        return;
                    case "-v":
                    case "-version":
                        {
                            Version? v = Assembly.GetExecutingAssembly().GetName().Version;
                            Console.WriteLine($"software version: Rev{v}");
                            return;
                        }

                    case "-s":
                    case "-serial":
                        // A missing value gives null, and null == true is false, so it fails like
                        // a name that isn't a COM port. The prefix check ignores case, so 'com5'
                        // passes.
                        if (args[i].Data?.ToLower().StartsWith("com") == true)
                            ucDown.curPort = args[i].Data;
                        else
                        {
                            Log(new OMResult("FAIL", "COM Port error"));
                            return;

                        }
                        break;

                    case "-b":
                    case "-baudrate":
                        // Unlike the other errors, a bad baudrate only logs FAIL and carries on
                        // with the earlier rate.
                        if (int.TryParse(args[i].Data, out var baudrate))
                            ucDown.baudrate = baudrate;
                        else
                            Log(new OMResult("FAIL", "baudrate error"));
                        break;


                    case "-appaddress":
                        // StrToUInt accepts decimal or 0x hex. Setting an address alone also
                        // selects DOWNLOAD.
                        if (StrToUInt(args[i].Data, out var appAddress))
                        {
                            ucDown.Board.appInitAddr = (int)appAddress;
                            ucDown.cmdEvent = CmdEvent.DOWNLOAD;
                        }
                        else
                        {
                            Log(new OMResult("FAIL", "appAddress error"));
                            return;
                        }
                        break;

                    case "-appfile":
                        {
                            // OpenFile returns false for a missing or unreadable file, and only
                            // stores the file's bytes, length, name and CRC on success.
                            if (!OpenFile(args[i].Data, FILE_TYPE.APP))
                            {
                                Log(new OMResult("FAIL", "Open app file error"));
                                return;
                            }
                            ucDown.cmdEvent = CmdEvent.DOWNLOAD;
                            break;
                        }
                    case "-cfgfile":
                        {
                            if (!OpenFile(args[i].Data, FILE_TYPE.CFG))
                            {
                                Log(new OMResult("FAIL", "Open cfg file error"));
                                return;
                            }
                            ucDown.cmdEvent = CmdEvent.DOWNLOAD;
                            break;
                        }
                    case "-useraddress":
                        if (StrToUInt(args[i].Data, out var userAddress))
                        {
                            WorkOnBoards.userInitAddr = (int)userAddress;
                            ucDown.cmdEvent = CmdEvent.DOWNLOAD;
                        }
                        else
                        {
                            Log(new OMResult("FAIL", "userAddress error"));
                            return;
                        }
                        break;

                    case "-userfile":
                        {
                            if (!OpenFile(args[i].Data, FILE_TYPE.USER))
                            {
                                Log(new OMResult("FAIL", "Open user file error"));
                                return;
                            }
                            ucDown.cmdEvent = CmdEvent.DOWNLOAD;
                            break;
                        }

                    case "-otpefuseoffset":
                        if (StrToUInt(args[i].Data, out var OTPEfuseOffsetAddr))
                        {
                            WorkOnBoards.OTPEfuseOffsetAddr = (int)OTPEfuseOffsetAddr;
                            ucDown.cmdEvent = CmdEvent.DOWNLOAD;
                        }
                        else
                        {
                            Log(new OMResult("FAIL", "OTPEfuseOffsetAddr error"));
                            return;
                        }
                        break;

                    case "-otpefusefile":
                        {
                            if (!OpenFile(args[i].Data, FILE_TYPE.OTP_EFUSE))
                            {
                                Log(new OMResult("FAIL", "Open otp file or efuse file error"));
                                return;
                            }
                            ucDown.cmdEvent = CmdEvent.DOWNLOAD;
                            break;
                        }
                    case "-jtag":
                    case "-j":
                        // -jtag, -rop, -swboot and -reboot only set options. Given with no command
                        // flag, Load ends with the 'check parameters' FAIL.
                        WorkOnBoards.isJtagSwdLock = true;
                        break;

                    case "-e":
                    case "-erase":
                        {
                            WorkOnBoards.isEarseFlash = true;
                            ucDown.cmdEvent = CmdEvent.ERASE;
                            break;
                        }

                    case "-rop":
                        {
                            WorkOnBoards.isReadProtect = true;
                            break;
                        }
                    case "-swboot":
                        {
                            WorkOnBoards.isSwBoot = true;
                            break;
                        }
                    case "-info":
                    case "-i":
                        ucDown.cmdEvent = CmdEvent.GETID;
                        break;
                    case "-bluetooth":
                        // For a BD_ADDR, Conv must produce a six-element array; null or any other
                        // length fails.
                        temp = DataGridInfo.Conv(TYPE.BD_ADDR, args[i].Data);
                        if (temp == null || (temp as System.Array)?.Length != 6)
                        {
                            Log(new OMResult("FAIL", "bluetooth error: " + args[i].Data));
                            return;
                        }
                        // The Bluetooth address always goes to tag 1 of confList, the slot that
                        // '-conftag 1,BD_ADDR,...' also fills, and replaces any earlier value
                        // there.
                        ConfigInfo item = new ConfigInfo(1, TYPE.BD_ADDR, temp);
                        var index = ucDown.Board.confList.FindIndex(c => c.Tag == item.Tag);
                        if (index != -1)
                        {
                            // An existing tag 1 of another type is refused rather than
                            // overwritten.
                            if (ucDown.Board.confList[index].Type != item.Type)
                            {
                                Log(new OMResult("FAIL", "bluetooth error"));
                                return;
                            }
                            // The element is read, changed and written back into its slot, which
                            // updates the list whether ConfigInfo is a class or a struct.
                            var info = ucDown.Board.confList[index];
                            info.Value = item.Value;
                            ucDown.Board.confList[index] = info;
                        }
                        else
                            ucDown.Board.confList.Add(item);
                        break;
                    case "-reboot":
                        WorkOnBoards.isReboot = true;
                        break;
                    case "-conftag":
                    case "-nvdstag":
                        {
                            // The format is tag,type,value split on every comma, so a value that
                            // contains a comma gives more than three parts and fails.
                            var data = args[i].Data?.Split(',');
                            TYPE type = TYPE.BD_ADDR;
                            uint dataType = 0;
                            if (data == null || data.Length != 3)
                            {
                                Log(new OMResult("FAIL", "tag error: " + args[i].Data));
                                return;
                            }
                            temp = null;
                            // The tag must be 1 to 255, in decimal or 0x hex, so it fits the byte
                            // Tag; 0 is refused.
                            if (!StrToUInt(data[0], out dataType) || dataType == 0 || dataType > byte.MaxValue)
                            {
                                Log(new OMResult("FAIL", "Tag index error: " + data[0]));
                                return;
                            }
                            if (data[1] == null || data[1].Length == 0)
                            {
                                Log(new OMResult("FAIL", "Tag type error: " + data[1]));
                                return;
                            }
                            // Type names are matched without regard to case, and anything outside
                            // this list fails.
                            switch (data[1].ToUpper())
                            {
                                case "BD_ADDR":
                                    type = TYPE.BD_ADDR;
                                    break;
                                case "STRING":
                                    type = TYPE.STRING;
                                    break;
                                case "BOOL":
                                    type = TYPE.BOOL;
                                    break;
                                case "ARRAY":
                                    type = TYPE.ARRAY;
                                    break;
                                case "BYTE":
                                    type = TYPE.BYTE;
                                    break;
                                case "INT16":
                                    type = TYPE.INT16;
                                    break;
                                case "UINT16":
                                    type = TYPE.UINT16;
                                    break;
                                case "INT32":
                                    type = TYPE.INT32;
                                    break;
                                case "UINT32":
                                    type = TYPE.UINT32;
                                    break;
                                case "INT64":
                                    type = TYPE.INT64;
                                    break;
                                case "UINT64":
                                    type = TYPE.UINT64;
                                    break;
                                case "FLOAT":
                                    type = TYPE.FLOAT;
                                    break;
                                case "DOUBLE":
                                    type = TYPE.DOUBLE;
                                    break;
                                default:
                                    Log(new OMResult("FAIL", "Tag type error: " + data[1]));
                                    return;
                            }
                            // An empty value leaves temp null, which is then reported as a type
                            // error, as is any value Conv cannot convert.
                            if (data[2] != null && data[2].Length != 0)
                                temp = DataGridInfo.Conv(type, data[2]);
                            if (temp == null)
                            {
                                Log(new OMResult("FAIL", "Tag type error: " + data[2]));
                                return;
                            }
                            if (param == "-conftag")
                            {
                                // A tag may exist in both lists. The clash only logs an Alarm, and
                                // the write still goes ahead.
                                if (ucDown.Board.nvdsList.Any(item => item.Tag == dataType))
                                    Log(new OMResult("Alarm", "NvdsList Contains the tag: " + args[i].Data));
                                index = ucDown.Board.confList.FindIndex(item => item.Tag == dataType);
                                if (index != -1)
                                {
                                    // Setting a tag again must keep its type. With the same type
                                    // the value is replaced, so the last flag for a tag wins.
                                    if (ucDown.Board.confList[index].Type != type)
                                    {
                                        Log(new OMResult("FAIL", "Tag type error: " + data[2]));
                                        return;
                                    }
                                    var info = ucDown.Board.confList[index];
                                    info.Value = temp;
                                    ucDown.Board.confList[index] = info;
                                }
                                else
                                    ucDown.Board.confList.Add(new ConfigInfo() { Tag = (byte)dataType, Type = type, Value = temp });
                            }
                            else if (param == "-nvdstag")
                            {
                                if (ucDown.Board.confList.Any(item => item.Tag == dataType))
                                    Log(new OMResult("Alarm", "ConfList Contains the tag: " + args[i].Data));
                                index = ucDown.Board.nvdsList.FindIndex(item => item.Tag == dataType);
                                if (index != -1)
                                {
                                    if (ucDown.Board.nvdsList[index].Type != type)
                                    {
                                        Log(new OMResult("FAIL", "Tag type error: " + data[2]));
                                        return;
                                    }
                                    var info = ucDown.Board.nvdsList[index];
                                    info.Value = temp;
                                    ucDown.Board.nvdsList[index] = info;
                                }
                                else
                                    ucDown.Board.nvdsList.Add(new ConfigInfo() { Tag = (byte)dataType, Type = type, Value = temp });
                            }
                            break;
                        }

                    case "-read":
                        {
                            // The format is address,length,path, and the address and length accept
                            // decimal or 0x hex.
                            string[]? param2 = args[i].Data?.Split(",");
                            if (param2 == null || param2.Length != 3)
                            {
                                Log(new OMResult("FAIL", "Error reading command parameters"));
                                return;
                            }
                            if (StrToUInt(param2[0], out var readAddress))
                                ucDown.Board.readInitAddr = (int)readAddress;
                            else
                            {
                                Log(new OMResult("FAIL", "Error reading command parameters (readAddress)"));
                                return;
                            }
                            if (StrToUInt(param2[1], out var readLength))
                                ucDown.Board.readBuffLength = (int)readLength;
                            else
                            {
                                Log(new OMResult("FAIL", "Error reading command parameters (readLength)"));
                                return;
                            }
                            // Relative paths are resolved against the executable's folder, not the
                            // working directory. '.\\out\\r.bin' loses its leading dot and
                            // backslash and becomes BaseDirectory plus 'out\\r.bin'. TrimStart
                            // removes every leading '.', so '..\\r.bin' also ends up in
                            // BaseDirectory.
                            if (!Path.IsPathRooted(param2[2]))
                            {
                                if (param2[2].StartsWith("."))
                                {
                                    param2[2] = param2[2].TrimStart('.');
                                }
                                if (param2[2].StartsWith("\\"))
                                {
                                    param2[2] = param2[2].TrimStart('\\');
                                }
                                if (param2[2].StartsWith("//"))
                                {
                                    param2[2] = param2[2].TrimStart('/');
                                }
                                param2[2] = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, param2[2]);
                                // An existing file is refused only for these resolved relative
                                // paths; a rooted path is passed on as given.
                                if (File.Exists(param2[2]))
                                {
                                    Log(new OMResult("FAIL", "File already exists.Path:" + param2[2]));
                                    return;
                                }
                            }
                            // Creates the target folder before the run. A bare file name has no
                            // directory part and skips this step.
                            string? readDir = Path.GetDirectoryName(param2[2]);
                            if (!string.IsNullOrEmpty(readDir) && !Directory.Exists(readDir))
                            {
                                Directory.CreateDirectory(readDir);
                            }
                            ucDown.Board.readFileName = param2[2];
                            ucDown.cmdEvent = CmdEvent.READ;
                        }
                        break;

                }
            }

            // NULL means no command flag was given, and then nothing is started.
            if (ucDown.cmdEvent != CmdEvent.NULL)
            {
                ucDown.languageType = "en_US";
                // The handlers are attached before StartDownload, so log events raised once it
                // starts reach the console.
                ucDown.SetNO(1);
                ucDown.OnDownLoadEnd += Uc_OnDownLoadEnd;
                ucDown.OnShowLog += Uc_OnShowLog;
                ucDown.StartDownload();
                return;
            }
            else
            {
                Log(new OMResult("FAIL", "Please check if the parameters are correct!"));
            }
        }




        private void Uc_OnDownLoadEnd(int Num, UCInformation info)
        {
        }

        /// <summary>
        /// Maps the board's current state to the JSON result label; any state other than these four
        /// prints nothing.
        /// </summary>
        private void Uc_OnShowLog(string info)
        {
            if (ucDown.Board.downLoadSta == WorkOnBoards.OPSTA.FAIL)
                Log(new OMResult("FAIL", info));
            else if (ucDown.Board.downLoadSta == WorkOnBoards.OPSTA.OK)
                Log(new OMResult("SUCCESS", info));
            else if (ucDown.Board.downLoadSta == WorkOnBoards.OPSTA.INIT)
                Log(new OMResult("START", info));
            else if (ucDown.Board.downLoadSta == WorkOnBoards.OPSTA.RUN)
                Log(new OMResult("RUN", info));
        }


        void Log(OMResult result)
        {
            // Newtonsoft serializes the struct's public fields, giving one line such as
            // {"result":"FAIL","reason":"baudrate error"}.
            Console.WriteLine(JsonConvert.SerializeObject(result));
        }
        /// <summary>
        /// Loads one input file into the download settings and returns true only when something was
        /// stored. A firmware file that exists but yields null clears that slot's earlier selection
        /// and returns false.
        /// </summary>
        bool OpenFile(string filename, FILE_TYPE type = FILE_TYPE.APP)
        {
            uint file_offset = 0;
            string fileName = string.Empty;
            switch (type)
            {
                case FILE_TYPE.APP:
                    {
                        byte[]? buf;
                        if (File.Exists(filename))
                        {
                            // FirmwareFile.ReadFile fills file_offset and fileName, but only
                            // fileName is kept.
                            buf = FirmwareFile.ReadFile(filename, ref file_offset, ref fileName);
                        }
                        else
                        {
                            return false;
                        }

                        if (buf != null)
                        {
                            WorkOnBoards.isAppSelected = true;
                            WorkOnBoards.appBuff = buf;
                            WorkOnBoards.appBuffLength = buf.Length;
                            WorkOnBoards.appFileName = fileName;
                            // The CRC is taken over the whole file buffer; for example, an empty
                            // buffer gives 0xFFFF.
                            WorkOnBoards.appBuffCRC16 = ucDown.Board.omChip.CRC16_CCITT(buf);
                            return true;
                        }
                        else
                        {
                            // All five APP fields are reset together, so they never describe two
                            // different files.
                            WorkOnBoards.isAppSelected = false;
                            WorkOnBoards.appBuff = null;
                            WorkOnBoards.appBuffLength = 0;
                            WorkOnBoards.appFileName = string.Empty;
                            WorkOnBoards.appBuffCRC16 = 0;
                        }
                        break;
                    }

                case FILE_TYPE.USER:
                    {
                        byte[]? buf;
                        if (File.Exists(filename))
                        {
                            buf = FirmwareFile.ReadFile(filename, ref file_offset, ref fileName);
                        }
                        else
                        {
                            return false;
                        }
                        if (buf != null)
                        {
                            WorkOnBoards.isUserSelected = true;
                            WorkOnBoards.userBuff = buf;
                            WorkOnBoards.userBuffLength = buf.Length;
                            WorkOnBoards.userFileName = fileName;
                            WorkOnBoards.userBuffCRC16 = ucDown.Board.omChip.CRC16_CCITT(buf);
                            return true;
                        }
                        else
                        {
                            WorkOnBoards.isUserSelected = false;
                            WorkOnBoards.userBuff = null;
                            WorkOnBoards.userBuffLength = 0;
                            WorkOnBoards.userFileName = string.Empty;
                            WorkOnBoards.userBuffCRC16 = 0;
                        }
                        break;
                    }
                case FILE_TYPE.OTP_EFUSE:
                    {
                        byte[]? buf;
                        if (File.Exists(filename))
                        {
                            buf = FirmwareFile.ReadFile(filename, ref file_offset, ref fileName);
                        }
                        else
                        {
                            return false;
                        }
                        if (buf != null)
                        {
                            WorkOnBoards.isOTPEfuseSelected = true;
                            WorkOnBoards.OTPEfuseBuff = buf;
                            WorkOnBoards.OTPEfuseBuffLength = buf.Length;
                            WorkOnBoards.OTPEfuseFileName = fileName;
                            WorkOnBoards.OTPEfuseBuffCRC16 = ucDown.Board.omChip.CRC16_CCITT(buf);
                            return true;
                        }
                        else
                        {
                            WorkOnBoards.isOTPEfuseSelected = false;
                            WorkOnBoards.OTPEfuseBuff = null;
                            WorkOnBoards.OTPEfuseBuffLength = 0;
                            WorkOnBoards.OTPEfuseFileName = string.Empty;
                            WorkOnBoards.OTPEfuseBuffCRC16 = 0;
                        }
                        break;
                    }

                case FILE_TYPE.CFG:
                    {

                        byte[]? buf;
                        if (!File.Exists(filename))
                        {
                            return false;
                        }
                        // The extension match is case-sensitive, so '.CFG' and '.BIN' fall through
                        // and return false.
                        if (filename.EndsWith(".cfg"))
                        {
                            // The .cfg file is read as plain JSON, without DES, as a list of
                            // DataGridInfo rows. A missing or malformed file gives null, and
                            // OpenFile returns false.
                            var datagrids = AppSettings.Read<List<DataGridInfo>>(filename, false);
                            if (datagrids != null)
                            {
                                string errorMsg = string.Empty;
                                var Result = datagrids.ToList();
                                if (Result == null)
                                {
                                    return false;
                                }
                                ConfigInfo item;
                                int Index;
                                for (int i = 0; i < Result.Count; i++)
                                {
                                    // Only selected rows are applied, and a row whose value Conv
                                    // cannot convert is skipped instead of failing the whole file.
                                    if (Result[i].IsSelected)
                                    {
                                        object? toV = DataGridInfo.Conv(Result[i].Type, Result[i].Value);
                                        if (toV == null)
                                        {
                                            continue;
                                        }
                                        // Section 0 rows go to confList and section 1 rows go to
                                        // nvdsList; other section numbers are ignored.
                                        if (Result[i].Section == 0)
                                        {
                                            item = new ConfigInfo() { Tag = (byte)Result[i].Tag, Type = Result[i].Type, Value = toV };
                                            // An existing tag keeps its entry and only takes the
                                            // new value; its type is not compared here as it is
                                            // for -conftag.
                                            Index = ucDown.Board.confList.FindIndex(item => item.Tag == Result[i].Tag);
                                            if (Index == -1)
                                            {
                                                ucDown.Board.confList.Add(item);
                                            }
                                            else
                                            {
                                                var info = ucDown.Board.confList[Index];
                                                info.Value = toV;
                                                ucDown.Board.confList[Index] = info;
                                            }
                                        }
                                        else if (Result[i].Section == 1)
                                        {
                                            item = new ConfigInfo() { Tag = (byte)Result[i].Tag, Type = Result[i].Type, Value = toV };
                                            Index = ucDown.Board.nvdsList.FindIndex(item => item.Tag == Result[i].Tag);
                                            if (Index == -1)
                                            {
                                                ucDown.Board.nvdsList.Add(item);
                                            }
                                            else
                                            {
                                                var info = ucDown.Board.nvdsList[Index];
                                                info.Value = toV;
                                                ucDown.Board.nvdsList[Index] = info;
                                            }
                                        }
                                    }
                                }
                                // Returns true even when no row was applied.
                                return true;
                            }
                        }
                        else if (filename.EndsWith(".bin"))
                        {
                            if (File.Exists(filename))
                            {
                                buf = FirmwareFile.ReadFile(filename, ref file_offset, ref fileName);
                            }
                            else
                            {
                                return false;
                            }
                            if (buf != null)
                            {
                                // A .bin config image goes into this board's cfgData, while the
                                // selected flag and the length are shared WorkOnBoards statics.
                                WorkOnBoards.isCfgSelected = true;
                                ucDown.Board.cfgData = buf;
                                WorkOnBoards.cfgDataLength = buf.Length;
                                ucDown.Board.cfgFileName = fileName;
                                ucDown.Board.cfgCRC16 = ucDown.Board.omChip.CRC16_CCITT(buf);
                                return true;
                            }
                            else
                            {
                                WorkOnBoards.isCfgSelected = false;
                                ucDown.Board.cfgData = null;
                                WorkOnBoards.cfgDataLength = 0;
                                ucDown.Board.cfgFileName = string.Empty;
                            }
                        }

                        break;
                    }
            }

            return false;
        }

        void Download_Proc(object? obj)
        {
            for (int i = 0; i < 100; i += 10)
            {
                Console.WriteLine(i);
                Thread.Sleep(500);
            }
        }
        /// <summary>
        /// Parses a decimal or 0x-prefixed hex string: '0x4000' gives 16384 and '4096' gives 4096.
        /// Text that doesn't convert, or a value above 0xFFFFFFFF, throws and the catch returns
        /// false.
        /// </summary>
        bool StrToUInt(string? str, out uint addr)
        {
            str = str?.ToLower().Trim() ?? string.Empty;
            addr = 0;
            int fromBase = 10;
            // Base 16 is chosen only from the 0x prefix, so 'ff' without it fails as decimal.
            if (str.ToLower().StartsWith("0x", StringComparison.CurrentCultureIgnoreCase))
                fromBase = 16;
            try
            {
                // With base 16, Convert.ToUInt32 accepts the 0x prefix itself, so the whole string
                // is passed in.
                addr = Convert.ToUInt32(str, fromBase);
                return true;
            }
            catch
            {
                return false;
            }

        }
    }
    /// <summary>
    /// Reads and writes JSON settings files, optionally wrapped in DES and Base64. Every failure is
    /// swallowed and reported as default(T) or false.
    /// </summary>
    public class AppSettings
    {
        /// <summary>
        /// Read and Save share these options. Reading matches property names without regard to case
        /// and allows trailing commas; floats may use named literals such as NaN; relaxed escaping
        /// writes non-ASCII text as it is.
        /// </summary>
        static readonly JsonSerializerOptions jsopt = new System.Text.Json.JsonSerializerOptions()
        {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
            PropertyNameCaseInsensitive = true,
            AllowTrailingCommas = true,
            WriteIndented = false,
        };
        public static string encryptKey = "KEY_HERE";
        static byte[] Keys = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
        /// <summary>
        /// With isDecryptDES the text is decrypted first, and because DecryptDES returns its input
        /// on any failure, a plain JSON file still parses. A missing file or bad JSON returns
        /// default(T), which is null for reference types.
        /// </summary>
        public static T? Read<T>(string cfgFile, bool isDecryptDES = true)
        {
            try
            {
                string encryptText = File.ReadAllText(cfgFile, Encoding.Default);
                if (isDecryptDES)
                {
                    return System.Text.Json.JsonSerializer.Deserialize<T>(DecryptDES(encryptKey, encryptText), jsopt);
                }
                return System.Text.Json.JsonSerializer.Deserialize<T>(encryptText, jsopt);
            }
            catch (Exception)
            {
                return default(T);
            }

        }
        /// <summary>
        /// Returns true when the file exists after writing. With isDecryptDES the JSON is encrypted
        /// first, but if encryption fails EncryptDES returns the JSON, which is then written as
        /// plain text.
        /// </summary>
        public static bool Save(string cfgFile, object obj, bool isDecryptDES = true)
        {
            try
            {
                string encryptText = System.Text.Json.JsonSerializer.Serialize(obj, jsopt);
                if (encryptText != null)
                {
                    if (isDecryptDES)
                    {
                        string text1 = EncryptDES(encryptKey, encryptText);
                        File.WriteAllText(cfgFile, text1, Encoding.Default);
                        return File.Exists(cfgFile);
                    }
                    else
                    {
                        File.WriteAllText(cfgFile, encryptText, Encoding.Default);
                        return File.Exists(cfgFile);
                    }
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// 加密方法
        /// </summary>
        public static string EncryptDES(string encryptKey, string encryptString)
        {
            try
            {
                // DES takes an 8-byte key, built from the first eight characters of encryptKey as
                // UTF-8. A shorter key makes Substring throw, and the catch returns the input
                // unchanged.
                byte[] rgbkey = Encoding.UTF8.GetBytes(encryptKey.Substring(0, 8));
                // Encryption and decryption both use the Keys array as the IV.
                byte[] rgbIV = Keys;
                byte[] inputByteArray = Encoding.UTF8.GetBytes(encryptString);
                DES dCSP = DES.Create();
                MemoryStream mStream = new MemoryStream();
                // DES.Create defaults to CBC mode with PKCS7 padding, so the text is padded to a
                // multiple of 8 bytes. For example, 10 bytes of text become 16 bytes, which is 24
                // Base64 characters.
                CryptoStream cStream = new CryptoStream(mStream, dCSP.CreateEncryptor(rgbkey, rgbIV), CryptoStreamMode.Write);
                cStream.Write(inputByteArray, 0, inputByteArray.Length);
                cStream.FlushFinalBlock();
                return Convert.ToBase64String(mStream.ToArray());
            }
            catch
            {
                return encryptString;
            }
        }

        /// <summary>
        /// 解密方法
        /// </summary>
        public static string DecryptDES(string decryptKey, string decryptString)
        {
            try
            {
                // The whole key string's UTF-8 bytes are used here. DES accepts only 8 bytes, so
                // any other length throws and the catch returns the input unchanged.
                byte[] rgbKey = Encoding.UTF8.GetBytes(decryptKey);
                byte[] rgbIV = Keys;
                // Text that isn't Base64, such as plain JSON, throws here and comes back as it is.
                byte[] inputByteArray = Convert.FromBase64String(decryptString);
                DES DCSP = DES.Create();
                MemoryStream mStream = new MemoryStream();
                CryptoStream cStream = new CryptoStream(mStream, DCSP.CreateDecryptor(rgbKey, rgbIV), CryptoStreamMode.Write);
                cStream.Write(inputByteArray, 0, inputByteArray.Length);
                cStream.FlushFinalBlock();
                return Encoding.UTF8.GetString(mStream.ToArray());
            }
            catch
            {
                return decryptString;
            }
        }

        public AppSettings()
        {
        }
    }
    public class DownLoadInformation
    {
        public int TotalQty { get; set; }

        public int FailedQty { get; set; }

        public int SuccessedQty { get; set; }

        public string FileName { get; set; } = string.Empty;
    }

    /// <summary>
    /// Passed with the board number to OnDownLoadEnd handlers such as Uc_OnDownLoadEnd.
    /// </summary>
    public class UCInformation
    {
        public string Port { get; set; }
        public byte[] MacAddr { get; set; }
        public int Status { get; set; }
        public bool IsSetMacAddr { get; set; }
        public int No { get; set; }
        public string LogMsg { get; set; } = string.Empty;
        public string ProcMsg { get; set; } = string.Empty;

    }

}
