/*
 * Gives tests their own copy of Mono's registry and puts it in a known state. The static
 * constructor copies every values.xml under the output's registry folder into a new temp folder,
 * keeping relative paths. It then sets MONO_REGISTRY_PATH to that folder. Reset removes the
 * agent's state values and writes the EULA values, a complete image state and a fixed MachineGuid.
 * Set, Delete and Get open HKLM keys with CreateSubKey, so a missing key is created instead of
 * failing; Get reads only from Settings.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

// The program keeps its state in singletons and the registry, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuavilorSystemManager.Tests
{
    /// <summary>
    /// Points Mono's registry at a fresh copy of stubs/registry before the first registry call,
    /// and puts that set-up PC back before each test.
    /// </summary>
    public static class TestRegistry
    {
        public const string Settings = @"Software\Quavilor\QuavilorSettings";
        public const string MachineGuid = "6f1c2d3e-4a5b-4c6d-8e7f-9a0b1c2d3e4f";

        static TestRegistry()
        {
            string source = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "registry");
            // A new GUID for each run keeps runs from sharing or overwriting each other's copy.
            string copy = Path.Combine(Path.GetTempPath(), "QuavilorRegistry-" + Guid.NewGuid().ToString("N"));
            foreach (string file in Directory.GetFiles(source, "values.xml", SearchOption.AllDirectories))
            {
                // The remainder starts with a separator, so source/a/values.xml becomes
                // copy/a/values.xml.
                string target = copy + file.Substring(source.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", copy);
        }

        public static void Reset()
        {
            using (RegistryKey settings = Registry.LocalMachine.CreateSubKey(Settings))
            {
                // With false, DeleteValue ignores values that are already absent, so Reset also
                // works on a fresh copy.
                foreach (string name in new[] { "IsAdded", "HeartBeat", "Retry", "DoNotRetry" }) { settings.DeleteValue(name, false); }
                settings.SetValue("EULA", "EULA.rtf");
                settings.SetValue("EULAAgree", 1);
            }
            Set(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Setup\State", "ImageState", "IMAGE_STATE_COMPLETE");
            // Tests compare what the agent sends and stores against this constant.
            Set(@"SOFTWARE\Microsoft\Cryptography", "MachineGuid", MachineGuid);
        }

        public static void Set(string key, string name, object value)
        {
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(key)) { k.SetValue(name, value); }
        }

        public static void Delete(string key, string name)
        {
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(key)) { k.DeleteValue(name, false); }
        }

        public static object Get(string name)
        {
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(Settings)) { return k.GetValue(name); }
        }
    }
}
