/*
 * Builds a machine identifier from Windows registry and WMI hardware values, and exposes the
 * individual readers. GetDeviceId hashes the registry product id joined with a MAC address. If
 * that hash is empty, it falls back to the system disk serial and then to a mix of CPU, board,
 * BIOS, video and MAC values. Most readers go through Identifier, which returns the first readable
 * value of one property across the instances of a WMI class.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Management;

namespace LLib
{
    public static class HWInfo
    {
        /// <summary>
        /// デバイスIDの取得
        /// </summary>
        /// <returns></returns>
        public static string GetDeviceId()
        {
            string uniqueId = Cryptography.MD5Hash(GetWindowProductId() + MacId());
            if (string.IsNullOrEmpty(uniqueId))
            {
                uniqueId = Cryptography.MD5Hash(DiskSerial());
                if (string.IsNullOrEmpty(uniqueId))
                {
                    uniqueId = Cryptography.MD5Hash(CpuId() + BaseId() + BiosId() + GraphicName() + MacId());
                }
            }
            return uniqueId;
        }

        private static string GetWindowProductId()
        {
            RegistryKey registryKey;
            // On 64-bit Windows the 64-bit view is opened explicitly, so a 32-bit process reads
            // the native key instead of the redirected one.
            if (Environment.Is64BitOperatingSystem)
            {
                registryKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            }
            else
            {
                registryKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            }
            return registryKey.OpenSubKey(@"Software\Microsoft\Windows NT\CurrentVersion").GetValue("ProductId").ToString();
        }

        public static string DiskSerial()
        {
            // A root such as C:\ is trimmed to C:, the form Win32_LogicalDisk uses for DeviceID.
            string driveName = Path.GetPathRoot(Environment.SystemDirectory).TrimEnd('\\');

            // Walks from the logical disk to its partitions and from each partition to its
            // physical drive, so the serial belongs to the disk holding the system directory.
            using (var partitions = new ManagementObjectSearcher("ASSOCIATORS OF {Win32_LogicalDisk.DeviceID='" + driveName + "'} WHERE ResultClass=Win32_DiskPartition"))
            {
                foreach (ManagementObject partition in partitions.Get())
                {
                    using (var drives = new ManagementObjectSearcher("ASSOCIATORS OF {Win32_DiskPartition.DeviceID='" + (partition["DeviceID"]?.ToString()) + "'} WHERE ResultClass=Win32_DiskDrive"))
                    {
                        foreach (ManagementObject disk in drives.Get())
                        {
                            try
                            {
                                // The first drive whose serial reads returns at once; a null
                                // property throws on ToString, is swallowed, and the next drive is
                                // tried.
                                return disk["SerialNumber"].ToString();
                            }
                            catch
                            {
                                // ignore
                            }
                        }
                    }
                }
            }

            // Reached when no associated drive yields a serial, falling back to the first readable
            // serial among all disk drives.
            return DiskId();
        }

        /// <summary>
        /// ディスクIDの取得
        /// </summary>
        /// <returns></returns>
        public static string DiskId()
        {
            return Identifier("Win32_DiskDrive", "SerialNumber");
        }

        /// <summary>
        /// CPUIDの取得
        /// </summary>
        /// <returns></returns>
        public static string CpuId()
        {
            return Identifier("Win32_Processor", "ProcessorId");
        }

        /// <summary>
        /// マザーボードIDの取得
        /// </summary>
        /// <returns></returns>
        public static string BaseId()
        {
            return Identifier("Win32_BaseBoard", "SerialNumber");
        }

        /// <summary>
        /// BIOS IDの取得
        /// </summary>
        /// <returns></returns>
        public static string BiosId()
        {
            return Identifier("Win32_BIOS", "SerialNumber");
        }

        /// <summary>
        /// グラフィック名の取得
        /// </summary>
        /// <returns></returns>
        public static string GraphicName()
        {
            return Identifier("Win32_VideoController", "Name");
        }

        /// <summary>
        /// MACアドレスの取得
        /// </summary>
        /// <returns></returns>
        public static string MacId()
        {
            // Only adapters whose IPEnabled reads True are considered, and the address is
            // upper-cased.
            return Identifier("Win32_NetworkAdapterConfiguration", "MACAddress", "IPEnabled").ToUpper();
        }

        /// <summary>
        /// Returns the first instance value that converts to a string, stopping the loop there. It
        /// returns an empty string when no instance qualifies or every read throws. When
        /// wmiMustBeTrue is given, an instance counts only if that property's text is exactly True.
        /// </summary>
        private static string Identifier(string wmiClass, string wmiProperty, string wmiMustBeTrue = null)
        {
            string result = "";
            ManagementClass managementClass = new ManagementClass(wmiClass);
            foreach (ManagementObject managementObject in managementClass.GetInstances())
            {
                //Only get ID's where wmiMustBe is true
                if (string.IsNullOrEmpty(wmiMustBeTrue) || (managementObject[wmiMustBeTrue].ToString() == "True"))
                {
                    //Take the first value that can be read
                    if (result == "")
                    {
                        try
                        {
                            result = managementObject[wmiProperty].ToString();
                            break;
                        }
                        catch
                        {
                        }
                    }
                }
            }
            return result;
        }
    }
}
