/*
 * Describes where a named setting lives without reading it: the hive follows the machineWide flag,
 * and the tuple has the shape RegistryUtilities.GetValue expects.
 */
using Microsoft.Win32;
using System;

namespace Box.LocalComCore
{
    public class ApplicationSettingsManager
    {
        private const string SettingsRegistryKey = @"Software\Box\Box Tools";
        private readonly bool machineWide;

        public ApplicationSettingsManager(bool machineWide)
        {
            this.machineWide = machineWide;
        }

        /// <summary>
        /// Item1 is the hive, Item2 the view, Item3 the subkey path and Item4 the value name; for a
        /// per-user manager, "Port" gives CurrentUser, Registry32, the subkey and "Port".
        /// </summary>
        public Tuple<RegistryHive, RegistryView, string, string> GetSettingKey(string name)
        {
            return Tuple.Create(
                machineWide ? RegistryHive.LocalMachine : RegistryHive.CurrentUser,
                RegistryView.Registry32,
                SettingsRegistryKey,
                name);
        }
    }
}
