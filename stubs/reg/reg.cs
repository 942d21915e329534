// Replacement for reg.exe under Mono on Linux. It does the one command that AcroMon runs,
// `reg export "KEY" "FILE" /y`: the key, its values and its subkeys, read from the registry,
// written to FILE (overwritten) as .reg text.
using System;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;

namespace reg
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 3 || !args[0].Equals("export", StringComparison.OrdinalIgnoreCase))
            {
                Console.WriteLine("ERROR: Invalid syntax.");
                return 1;
            }
            string keyName = args[1];
            int slash = keyName.IndexOf('\\');
            RegistryKey root = RootKey(slash < 0 ? keyName : keyName.Substring(0, slash));
            RegistryKey key = root == null ? null : slash < 0 ? root : root.OpenSubKey(keyName.Substring(slash + 1));
            if (key == null)
            {
                Console.WriteLine("ERROR: The system was unable to find the specified registry key or value.");
                return 1;
            }
            StringBuilder text = new StringBuilder("Windows Registry Editor Version 5.00\r\n");
            Export(key, root.Name + (slash < 0 ? "" : keyName.Substring(slash)), text);
            File.WriteAllText(args[2], text.ToString(), Encoding.Unicode);
            Console.WriteLine("The operation completed successfully.");
            return 0;
        }

        static RegistryKey RootKey(string name)
        {
            switch (name.ToUpper())
            {
                case "HKCU": case "HKEY_CURRENT_USER": return Registry.CurrentUser;
                case "HKLM": case "HKEY_LOCAL_MACHINE": return Registry.LocalMachine;
                default: return null;
            }
        }

        /// <summary>
        /// Write one key section, then those of its subkeys. The name is passed on because Mono
        /// gives key names in lower case.
        /// </summary>
        static void Export(RegistryKey key, string name, StringBuilder text)
        {
            text.Append("\r\n[" + name + "]\r\n");
            foreach (string valueName in key.GetValueNames())
            {
                object value = key.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                text.Append(valueName == "" ? "@" : Quote(valueName)).Append('=');
                switch (key.GetValueKind(valueName))
                {
                    case RegistryValueKind.DWord:
                        text.Append("dword:" + ((int)value).ToString("x8"));
                        break;
                    case RegistryValueKind.Binary:
                        text.Append("hex:" + string.Join(",", ((byte[])value).Select(b => b.ToString("x2"))));
                        break;
                    default:
                        text.Append(Quote(value.ToString()));
                        break;
                }
                text.Append("\r\n");
            }
            foreach (string subKeyName in key.GetSubKeyNames())
            {
                Export(key.OpenSubKey(subKeyName), name + "\\" + subKeyName, text);
            }
        }

        static string Quote(string text)
        {
            return "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }
    }
}
