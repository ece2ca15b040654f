/*
 * Round-trips a startup entry in the current user's Run key. SetStartupProjectRegistry writes a
 * value named after the program, holding the quoted path followed by the arguments.
 * IsRegistryChecked reports whether that value exists, and RemoveStartupProjectRegistry deletes
 * it, returning false when there is nothing to remove.
 */
using System;
using Microsoft.Win32;
using RendaNia;
using Xunit;

namespace DCT.Tests
{
    public class StartupRegistryTests
    {
        private const string m_runKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";

        [Fact]
        public void ProgramIsRegisteredForStartupAndRemoved()
        {
            // Windows always has the Run key; Mono's registry may not have it yet.
            Registry.CurrentUser.CreateSubKey(m_runKey).Close();
            // The Guid in the name keeps the test away from any real entry.
            string name = "DCT test " + Guid.NewGuid();

            Assert.False(StartupRegistryManager.IsRegistryChecked(name));
            Assert.True(StartupRegistryManager.SetStartupProjectRegistry(name, "/opt/dct app/DCT.exe", new[] { "-min", "-s" }));
            Assert.True(StartupRegistryManager.IsRegistryChecked(name));
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(m_runKey))
            {
                Assert.Equal("\"/opt/dct app/DCT.exe\" -min -s", run.GetValue(name));
            }

            Assert.True(StartupRegistryManager.RemoveStartupProjectRegistry(name));
            Assert.False(StartupRegistryManager.IsRegistryChecked(name));
            Assert.False(StartupRegistryManager.RemoveStartupProjectRegistry(name));
        }
    }
}
