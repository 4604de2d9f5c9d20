using Microsoft.Win32;

namespace Win32Reg {
    /// <summary>
    /// IRegistry over Microsoft.Win32.Registry. The key is opened and closed on each call, so every
    /// call reads the registry as it is now (under Mono the registry is a folder, read on open).
    /// </summary>
    public class Win32Registry : IRegistry {
        public string[] getValueNames(RegistryKey baseKey, string subKeyPath) {
            using (RegistryKey key = baseKey.OpenSubKey(subKeyPath)) {
                return key == null ? new string[0] : key.GetValueNames();
            }
        }

        public string getValue(RegistryKey baseKey, string subKeyPath, string name) {
            using (RegistryKey key = baseKey.OpenSubKey(subKeyPath)) {
                return key == null ? null : key.GetValue(name) as string;
            }
        }
    }
}
