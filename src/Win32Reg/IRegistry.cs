/*
 * Lists value names and reads one value under a registry subkey.
 */
using Microsoft.Win32;

namespace Win32Reg {
    public interface IRegistry {
        string[] getValueNames(RegistryKey baseKey, string subKeyPath);
        string getValue(RegistryKey baseKey, string subKeyPath, string name);
    }
}
