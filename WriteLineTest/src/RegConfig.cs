/*
 * Keeps application settings in the current user's registry, under one root key that the static
 * constructor opens and every method reaches through hKey. Read and Write take a subkey path below
 * that root and an item name. Write flattens numeric and string collections into comma-joined
 * text. Read turns whatever is stored back into T through its string form with StringToObject, and
 * saves the default the first time an item is missing. The other methods check for, list or delete
 * subkeys and values under the same root. ObjectToString produces the comma-joined text that
 * StringToObject parses.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace WriteLineTest
{
    /// <summary>
    /// 配置信息管理类
    /// </summary>
    public static class RegConfig
    {
        /// <summary>
        /// Root key opened for writing by the static constructor and never reassigned in this
        /// class, so all paths are relative to it; every public method checks it for null first and
        /// then returns false, null or default.
        /// </summary>
        private static RegistryKey? hKey = null;
        private static string sProgramName;

        /// <summary>
        /// Every setting lives under HKCU\Software\&lt;assembly name&gt;, so renaming the assembly
        /// starts with an empty set of settings.
        /// </summary>
        static RegConfig()
        {
            // GetExecutingAssembly returns the assembly that contains RegConfig, not the entry
            // assembly, so if this class is built into a library the settings go under the
            // library's name.
            sProgramName = Assembly.GetExecutingAssembly().GetName().Name;  // 当前进程名称
            // CreateSubKey opens the key if it exists and creates it otherwise, and the writable
            // flag lets Write and the value deletion change it later; the key stays open for the
            // process lifetime.
            hKey = Registry.CurrentUser.CreateSubKey(@"Software\" + sProgramName, true);
        }

        /// <summary>
        /// 读取注册表信息
        /// </summary>
        /// <param name="key">子键名称,多个时用/隔开，如："SysConfig/System"</param>
        /// <param name="item">项名称</param>
        /// <param name="def">默认值</param>
        /// <returns></returns>
        public static T? Read<T>(string key, string item, object? def)
        {
            // For value types default is the type's zero, so Read<int> gives 0 both for bad
            // arguments and for a stored 0; callers cannot tell these cases apart.
            if (hKey == null || string.IsNullOrEmpty(key) || string.IsNullOrEmpty(item))
            {
                return default;
            }

            // CreateSubKey opens the subkey or creates it, so even a plain read leaves the subkey
            // behind.
            using var subKey = hKey.CreateSubKey(key, true);
            if (subKey == null)
            {
                return default;
            }

            object? obj = subKey.GetValue(item);
            // A missing value is first written with the default and then read back, so the first
            // read also saves the default. A null def is not written and gives default.
            if (obj == null && def != null)
            {
                subKey.SetValue(item, def);
            }

            // The value is read again after a possible write, so a freshly saved default takes the
            // same conversion path as a stored value. Example: Read<int>("SysConfig/System",
            // "Port", 8080) on a first run writes 8080, reads back a boxed 8080, turns it into
            // "8080" and parses it to 8080.
            obj = subKey.GetValue(item);

            // Only reached when the item was missing and def was null, since a non-null def has
            // just been written.
            if (obj == null)
            {
                return default;
            }
            
            // All values are converted back through their string form, so anything stored has to
            // round-trip through StringToObject for type T.
            return (T?)StringToObject<T>(obj.ToString()!);
        }


        /// <summary>
        /// 写入注册表信息
        /// </summary>
        /// <param name="key">子键名称,多个时用/隔开，如："SysConfig/System"</param>
        /// <param name="item">项名称</param>
        /// <param name="value">写入的值</param>
        public static bool Write(string key, string item, object value)
        {
            if (hKey == null || string.IsNullOrEmpty(key) || string.IsNullOrEmpty(item))
            {
                return false;
            }

            // A null value is rejected before the subkey is created, so a failed call leaves the
            // registry untouched.
            if (value == null)
            {
                return false;
            }

            // The subkey is created before the value is written, so an exception from SetValue
            // still leaves an empty subkey behind.
            using var subKey = hKey.CreateSubKey(key, true);
            if (subKey == null)
            {
                return false;
            }

            // Collections of int, uint, float, double or string are stored as a single comma-joined
            // string, matching what StringToObject<List<...>> splits apart again.
            if (value is ICollection<int>)
            {
                // Any ICollection<int> matches, including List<int>, HashSet<int> and int[]; for
                // example new List<int> { 1, 2, 3 } is stored as the string "1,2,3".
                value = string.Join(",", (ICollection<int>)value);
            }
            // These are separate checks rather than an else chain, but once value has become a
            // string none of the later checks match, because string is not an ICollection of any
            // of these types.
            if (value is ICollection<uint>)
            {
                value = string.Join(",", (ICollection<uint>)value);
            }
            if (value is ICollection<float>)
            {
                value = string.Join(",", (ICollection<float>)value);
            }
            if (value is ICollection<double>)
            {
                value = string.Join(",", (ICollection<double>)value);
            }
            if (value is ICollection<string>)
            {
                value = string.Join(",", (ICollection<string>)value);
            }

            // Other types are passed straight to SetValue, which decides how the registry stores
            // them.
            subKey.SetValue(item, value);
            // True only means SetValue returned; exceptions from CreateSubKey or SetValue are not
            // caught and reach the caller.
            return true;
        }


        /// <summary>
        /// Returns true only when key opens and also appears by exact name among the root's direct
        /// children. A nested path such as "A\B" can open but is not a direct child name, so it
        /// gives false. Registry lookup ignores case but == does not, so "config" against a stored
        /// "Config" also gives false.
        /// </summary>
        public static bool IsRegistryKeyExist(string key)
        {
            if (hKey == null || string.IsNullOrEmpty(key))
            {
                return false;
            }

            var subKey = hKey.OpenSubKey(key, true);
            if (subKey == null)
            {
                return false;
            }

            // Lists the root's children, not the children of the opened subkey; that is why only
            // single-level names can match.
            string[] strRegeditKeyValue = hKey.GetSubKeyNames();            //取出子键的列表
            if (strRegeditKeyValue == null)
            {
                return false;
            }

            foreach (string keyValue in strRegeditKeyValue)
            {
                if (keyValue == key)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Removes the single value valueName from subkey key; the subkey itself always stays. It
        /// returns true only when that value name is found by an exact, case-sensitive match and
        /// deleted, and a null valueName never matches.
        /// </summary>
        public static bool DeleteRegistryKey(string key, string valueName)
        {
            if (hKey == null || string.IsNullOrEmpty(key))
            {
                return false;
            }

            var subKey = hKey.OpenSubKey(key, true);
            if (subKey == null)
            {
                return false;
            }

            // GetValueNames returns the names of the values stored in the subkey, not its child
            // keys.
            string[] strRegeditKeyValue = subKey.GetValueNames();            //取出子键的列表
            if (strRegeditKeyValue == null)
            {
                return false;
            }

            foreach (string keyValue in strRegeditKeyValue)
            {
                if (keyValue == valueName)
                {
                    subKey.DeleteValue(valueName);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the names of the direct children of key, an empty array if it has none, and null
        /// if the guard fails or key does not exist.
        /// </summary>
        public static string[]? GetSubKeyNames(string key)
        {
            if (hKey == null || string.IsNullOrEmpty(key))
            {
                return null;
            }

            var subKey = hKey.OpenSubKey(key, true);
            if (subKey == null)
            {
                return null;
            }

            return subKey.GetSubKeyNames();
        }


        /// <summary>
        /// Chooses a branch by exact runtime type, so derived types and types not listed, such as
        /// List&lt;uint&gt;, List&lt;float&gt; or arrays, fall through and give an empty string.
        /// </summary>
        public static string ObjectToString(object obj)
        {
            if (obj == null)
            {
                // A null input returns null even though the return type is a non-nullable string.
                return null;
            }
            // Starting from an empty string means an empty collection also yields "", which
            // StringToObject turns into null rather than an empty collection.
            string str = string.Empty;
            // Unlisted types, and any exception, give an empty string.
            try
            {
                if (obj.GetType() == typeof(System.Int32))
                {
                    int value = (System.Int32)obj;
                    str = value.ToString();
                }
                else if (obj.GetType() == typeof(System.Int16))
                {
                    str = ((System.Int16)obj).ToString();
                }
                else if (obj.GetType() == typeof(System.UInt16))
                {
                    str = ((System.UInt16)obj).ToString();
                }
                else if (obj.GetType() == typeof(Int32))
                {
                    int value = (System.Int32)obj;
                    str = value.ToString();
                }
                else if (obj.GetType() == typeof(UInt32))
                {
                    uint value = (System.UInt32)obj;
                    str = value.ToString();
                }
                else if (obj.GetType() == typeof(System.Int64))
                {
                    str = ((System.Int64)obj).ToString();
                }
                else if (obj.GetType() == typeof(System.UInt64))
                {
                    str = ((System.UInt64)obj).ToString();
                }
                else if (obj.GetType() == typeof(System.Single))
                {
                    float value = (System.Single)obj;
                    // Single and Double use the default ToString of the current culture, so the
                    // text may not parse back to exactly the same value.
                    str = value.ToString();
                }
                else if (obj.GetType() == typeof(System.Double))
                {
                    double value = (System.Double)obj;
                    str = value.ToString();
                }
                else if (obj.GetType() == typeof(System.String))
                {
                    str = (System.String)obj;
                }
                else if (obj.GetType() == typeof(HashSet<string>))
                {
                    foreach (var item in (HashSet<string>)obj)
                    {
                        // Items are joined with commas, so an item that contains a comma will
                        // split into two items when read back.
                        str += item + ",";
                    }
                    // TrimEnd removes every trailing comma, so trailing empty items are dropped
                    // too: { "a", "" } becomes "a,," and then "a".
                    str = str.TrimEnd(',');
                }
                else if (obj.GetType() == typeof(HashSet<int>))
                {
                    foreach (var item in (HashSet<int>)obj)
                    {
                        // HashSet order is not guaranteed, so the order of items in the string can
                        // differ between runs.
                        str += item.ToString() + ",";
                    }
                    str = str.TrimEnd(',');
                }
                else if (obj.GetType() == typeof(HashSet<uint>))
                {
                    foreach (var item in (HashSet<uint>)obj)
                    {
                        str += item.ToString() + ",";
                    }
                    str = str.TrimEnd(',');
                }
                else if (obj.GetType() == typeof(HashSet<float>))
                {
                    foreach (var item in (HashSet<float>)obj)
                    {
                        str += item.ToString() + ",";
                    }
                    str = str.TrimEnd(',');
                }
                else if (obj.GetType() == typeof(HashSet<double>))
                {
                    foreach (var item in (HashSet<double>)obj)
                    {
                        str += item.ToString() + ",";
                    }
                    str = str.TrimEnd(',');
                }
                else if (obj.GetType() == typeof(List<string>))
                {
                    foreach (var item in (List<string>)obj)
                    {
                        str += item + ",";
                    }
                    // A List keeps its order and duplicates, so ["b", "a", "b"] becomes "b,a,b"
                    // and reads back in the same order.
                    str = str.TrimEnd(',');
                }
                else if (obj.GetType() == typeof(List<int>))
                {
                    foreach (var item in (List<int>)obj)
                    {
                        str += item.ToString() + ",";
                    }
                    str = str.TrimEnd(',');
                }
                else if (obj.GetType() == typeof(List<double>))
                {
                    foreach (var item in (List<double>)obj)
                    {
                        str += item.ToString() + ",";
                    }
                    str = str.TrimEnd(',');
                }
            }
            catch
            { }

            return str;
        }

        /// <summary>
        /// Chooses a branch by exact typeof(T); Nullable&lt;int&gt; or List&lt;uint&gt;, for
        /// instance, match no branch. Any parse error is caught, so this method never throws and
        /// reports failure only as default(T).
        /// </summary>
        public static T? StringToObject<T>(string s)
        {
            // Empty input gives default(T), not an empty collection.
            if (string.IsNullOrEmpty(s))
            {
                return default;
            }

            object? obj = null;

            try
            {
                // Numbers are parsed using the current culture, so a value written under one
                // decimal separator may fail to parse under another.
                if (typeof(T).Equals(typeof(System.Int32)))
                {
                    // Convert.ToInt32 throws on text such as "abc" or on values out of range, and
                    // the catch then gives 0; for example StringToObject<short>("70000") overflows
                    // and returns 0.
                    obj = Convert.ToInt32(s);
                }
                else if (typeof(T).Equals(typeof(System.Int16)))
                {
                    obj = Convert.ToInt16(s);
                }
                else if (typeof(T).Equals(typeof(System.UInt16)))
                {
                    obj = Convert.ToUInt16(s);
                }
                else if (typeof(T).Equals(typeof(System.Int32)))
                {
                    obj = Convert.ToInt32(s);
                }
                else if (typeof(T).Equals(typeof(System.UInt32)))
                {
                    obj = Convert.ToUInt32(s);
                }
                else if (typeof(T).Equals(typeof(System.Int64)))
                {
                    obj = Convert.ToInt64(s);
                }
                else if (typeof(T).Equals(typeof(System.UInt64)))
                {
                    obj = Convert.ToUInt64(s);
                }
                else if (typeof(T).Equals(typeof(System.Single)))
                {
                    obj = Convert.ToSingle(s);
                }
                else if (typeof(T).Equals(typeof(System.Double)))
                {
                    obj = Convert.ToDouble(s);
                }
                else if (typeof(T).Equals(typeof(System.String)))
                {
                    // Strings pass through unchanged, commas included.
                    obj = s;
                }
                else if (typeof(T).Equals(typeof(HashSet<string>)))
                {
                    obj = new HashSet<string>();
                    if (s.Length > 0)
                    {
                        // Split keeps empty items and the set collapses duplicates, so "a,,a"
                        // becomes { "a", "" }.
                        obj = s.Split(',').ToHashSet();
                    }
                }
                else if (typeof(T).Equals(typeof(HashSet<int>)))
                {
                    obj = new HashSet<int>();
                    if (s.Length > 0)
                    {
                        // Example: "1,x,3" gives { 1, 3 }, because the item x fails TryParse and
                        // is skipped.
                        foreach (var item in s.Split(','))
                        {
                            // The HashSet branches skip items that will not parse, while the List
                            // branches throw on them, and the catch then turns that into
                            // default(T).
                            if (int.TryParse(item, out int value))
                            {
                                ((HashSet<int>)obj).Add(value);
                            }
                        }
                    }
                }
                else if (typeof(T).Equals(typeof(HashSet<uint>)))
                {
                    obj = new HashSet<uint>();
                    if (s.Length > 0)
                    {
                        foreach (var item in s.Split(','))
                        {
                            if (uint.TryParse(item, out uint value))
                            {
                                ((HashSet<uint>)obj).Add(value);
                            }
                        }
                    }
                }
                else if (typeof(T).Equals(typeof(HashSet<float>)))
                {
                    obj = new HashSet<float>();
                    if (s.Length > 0)
                    {
                        foreach (var item in s.Split(','))
                        {
                            if (float.TryParse(item, out float value))
                            {
                                ((HashSet<float>)obj).Add(value);
                            }
                        }
                    }
                }
                else if (typeof(T).Equals(typeof(HashSet<double>)))
                {
                    obj = new HashSet<double>();
                    if (s.Length > 0)
                    {
                        foreach (var item in s.Split(','))
                        {
                            if (double.TryParse(item, out double value))
                            {
                                ((HashSet<double>)obj).Add(value);
                            }
                        }
                    }
                }
                else if (typeof(T).Equals(typeof(List<string>)))
                {
                    obj = new List<string>();
                    if (s.Length > 0)
                    {
                        // Unlike the HashSet branch this keeps duplicates and order, so "a,,a"
                        // gives ["a", "", "a"].
                        obj = s.Split(",".ToCharArray()).ToList();
                    }
                }
                else if (typeof(T).Equals(typeof(List<int>)))
                {
                    obj = new List<int>();
                    if (s.Length > 0)
                    {
                        foreach (var item in s.Split(',').ToList())
                        {
                            ((List<int>)obj).Add(Convert.ToInt32(item));
                        }
                    }
                }
                else if (typeof(T).Equals(typeof(List<double>)))
                {
                    obj = new List<double>();
                    if (s.Length > 0)
                    {
                        foreach (var item in s.Split(',').ToList())
                        {
                            ((List<double>)obj).Add(Convert.ToDouble(item));
                        }
                    }
                }

                // For any T not listed, obj is still null, so reference types get null and value
                // types throw into the catch, which returns default.
                return (T)obj;
            }
            catch
            { }

            // Reached only after an exception was caught inside the try block.
            return default;
        }
    }
}
