using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Matrox;
using Utilities.Device;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The firmware logic as a caller drives it over a device's shell (M3).
    /// </summary>
    public class FirmwareShellTests
    {
        /// <summary>
        /// A valid one-block EDID: manufacturer "MTX", product 0x1234, digital input.
        /// </summary>
        private static byte[] EdidBytes()
        {
            var bytes = new byte[128];
            new byte[] { 0, 255, 255, 255, 255, 255, 255, 0, 0x36, 0x98, 0x12, 0x34 }.CopyTo(bytes, 0);
            bytes[20] = 0x80;
            bytes[127] = (byte)(256 - bytes.Take(127).Sum(b => b) % 256);
            return bytes;
        }

        [Fact]
        public void EdidIsLoadedIdentifiedAndTakesASerialNumber()
        {
            // Opened by the path as given, under a folder with a capital letter and an upper-case extension.
            string file = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "Edid-" + Guid.NewGuid())).FullName + "/e.BIN";
            File.WriteAllBytes(file, EdidBytes());
            var edid = new Edid(file, 2, true, true);
            Assert.Equal("MTX1234", edid.ID);
            Assert.Equal(256, edid.EdidData.Length);
            Assert.True(edid == new Edid(EdidBytes(), 2, true));

            edid.UpdateEdidSerialNumber("AB12345");
            // A, B and a marker 31 in the third letter, then 12345: 0x007E3039 little-endian.
            Assert.Equal(new byte[] { 0x39, 0x30, 0x7E, 0x00 }, edid.EdidData.Skip(12).Take(4));
            Assert.True(edid != new Edid(EdidBytes(), 2, true));
            Assert.Equal(edid.EdidData, new Edid(edid.EdidData).EdidData);

            byte[] broken = EdidBytes();
            broken[127]++;
            Assert.Throws<FileLoadException>(() => new Edid(broken));
        }

        [Fact]
        public void ProductInformationEntriesAreReadByTag()
        {
            var structure = new MatroxProductInformationStructure(new byte[] { 0x01, 0x00, 2, 0x34, 0x12, 0x02, 0x00, 4, (byte)'P', (byte)'1', 0, (byte)'x', 0xFF, 0xFF });
            Assert.Equal(2, structure.Entries.Count);
            Assert.Equal(0x1234, structure.GetEntry(1));
            Assert.Equal("P1", structure.GetStringEntry(2));
            Assert.Equal(0, structure.GetEntry(3));
            Assert.Equal("0x0001=34 12 ", structure.Entries[0].ToString());
        }

        [Fact]
        public void DeviceLockIsTakenCheckedTakenOverAndReleased()
        {
            var shell = new DeviceShell("/rw/firmware", "/tmp");
            var deviceLock = new DeviceLock(shell.Run);
            Assert.True(deviceLock.Lock("192.0.2.7"));
            Assert.Equal("192.0.2.7\n", shell["/rw/lock"]);
            Assert.True(deviceLock.IsAvailbleToMe("192.0.2.7"));
            Assert.False(deviceLock.IsAvailbleToMe("192.0.2.8"));
            Assert.False(deviceLock.Lock("192.0.2.8"));
            Assert.True(deviceLock.Lock("192.0.2.8", true));
            Assert.Equal("192.0.2.8", deviceLock.LockAddress);

            deviceLock.Unlock();
            Assert.False(deviceLock.IsLocked);
            Assert.True(deviceLock.IsAvailbleToMe("local"));
            Assert.Contains("192.0.2.7 ", shell["/rw/firmware/locks.log"]);
        }

        [Fact]
        public void PersistentInfoIsReadFromTheDeviceAndVersionsWrittenBack()
        {
            var shell = new DeviceShell("/etc/device", "/rw/firmware");
            shell["/etc/device/info1.gg"] = "SerialNumber=AB10001\nHardwareVersion=2\n";
            shell["/rw/firmware/info3.gg"] = "SV2=1.0.0\nFPGA=5.0\n";
            var firmware = new MatroxSv2Firmware(shell.Run, (percent, message) => { }, "/tmp/", null);
            firmware.ProductInformation = new MatroxSv2Device.ProductInformation { OriginalProductInformation = new MatroxSv2FirmwareComponents.CustomizableInformation(), OemProductInformation = new MatroxSv2FirmwareComponents.CustomizableInformation() };
            DevicePersistentInfoUpdater info = firmware.DevicePersistentInfo;
            Assert.Equal("AB10001", info.GetValueFromCombinedPersistentInfo("SerialNumber"));
            Assert.Equal("5.0", info.GetValueFromCombinedPersistentInfo("fpga"));

            info.SetComponentVersion("Fpga", "5.1");
            info.CommitChangesToFile();
            Assert.Equal("SV2=1.0.0\nFPGA=5.1\n", shell["/rw/firmware/info3.gg"]);

            info.DeleteComponentEntry("FPGA");
            Assert.Equal("SV2=1.0.0\n", shell["/rw/firmware/info3.gg"]);

            var given = new DevicePersistentInfoUpdater(new List<MatroxSv2Device.NameValuePair> { new MatroxSv2Device.NameValuePair("HardwareVersion", "3") });
            Assert.Equal("3", given.GetValueFromCombinedPersistentInfo("HardwareVersion"));
        }

        [Fact]
        public void LegacyFirmwareFlashesAndReadsTheEdid()
        {
            var shell = new DeviceShell("/sys/devices/platform/omap/omap_i2c.1/i2c-1/1-0050", "/sys/devices/platform/omap/omap_i2c.1/i2c-1/1-0051", "/sys/class/gpio/gpio16", "/tmp");
            // The board's EEPROM: byte 8176 without bit 3, so pass-through is off.
            File.WriteAllBytes(shell.Root + "/sys/devices/platform/omap/omap_i2c.1/i2c-1/1-0050/eeprom", new byte[8192]);
            // Opened by the path as given, under a folder with a capital letter and an upper-case extension.
            string file = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "Edid-" + Guid.NewGuid())).FullName + "/e.BIN";
            File.WriteAllBytes(file, EdidBytes());
            var firmware = new MatroxMaevexLegacyFirmware(shell.Run, (percent, message) => { }, "/tmp/", null);
            firmware.ProductInformation = new MatroxSv2Device.ProductInformation { SerialNumber = "AB12345" };

            firmware.FlashEdid(file);
            var expected = new Edid(file, 2, true, true);
            expected.UpdateEdidSerialNumber("AB12345");
            Assert.Equal(expected.EdidData, File.ReadAllBytes(shell.Root + "/sys/devices/platform/omap/omap_i2c.1/i2c-1/1-0051/eeprom"));
            Assert.Equal("0\n", shell["/sys/class/gpio/gpio16/value"]);

            Assert.Equal(expected.EdidData, firmware.GetEdid());
        }

        private static MatroxSv2FirmwareComponents.UpdatePackageContents Package(string folder)
        {
            if (File.Exists(folder + "app.xml"))
            {
                return new MatroxSv2FirmwareComponents().ReadContentsFile(folder).Single();
            }
            File.WriteAllText(folder + "app.xml", "<Package><ProductIdentifier>P100</ProductIdentifier><MaximumHardwareVersion>3</MaximumHardwareVersion><DevicePath>/dev/mmcblk0</DevicePath>" +
                "<FileSystem><PrimaryComponent /><Name>APP</Name><Group>SV2</Group><Version>2.0</Version><File>app.tar.gz</File>" +
                "<VersionCommand>cat /etc/app-version</VersionCommand></FileSystem></Package>");
            // The application's archive holds the version file of version 2.0.
            Directory.CreateDirectory(folder + "files/etc");
            File.WriteAllText(folder + "files/etc/app-version", "2.0\n");
            System.Diagnostics.Process.Start("tar", "-czf " + folder + "app.tar.gz -C " + folder + "files etc").WaitForExit();
            return new MatroxSv2FirmwareComponents().ReadContentsFile(folder).Single();
        }

        /// <summary>
        /// The firmware of a device booted from its third partition, with the application at 1.0.
        /// </summary>
        private static MatroxSv2Firmware Firmware(DeviceShell shell, string hardwareVersion, List<string> messages)
        {
            shell["/etc/device/info1.gg"] = "SerialNumber=AB10001\nHardwareVersion=" + hardwareVersion + "\n";
            shell["/proc/cmdline"] = "console=ttyO0 root=/dev/mmcblk0p3 rw\n";
            // The package files were sent to the device's update folder beforehand.
            var firmware = new MatroxSv2Firmware(shell.Run, (percent, message) => messages.Add(percent + " " + message), "/tmp/firmwareupdate/", Sv2Updater.UpdaterResources.GetResources());
            firmware.ProductInformation = new MatroxSv2Device.ProductInformation { SerialNumber = "AB10001", OriginalProductInformation = new MatroxSv2FirmwareComponents.CustomizableInformation(), OemProductInformation = new MatroxSv2FirmwareComponents.CustomizableInformation() };
            return firmware;
        }

        [Fact]
        public void FirmwareUpdatesWhatTheDeviceReportsOutdated()
        {
            var shell = new DeviceShell("/etc/device", "/rw/firmware", "/proc", "/tmp/firmwareupdate", "/dev");
            shell["/dev/mmcblk0"] = "";
            shell["/etc/app-version"] = "1.0\n";
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName + "/";
            var messages = new List<string>();
            MatroxSv2Firmware firmware = Firmware(shell, "2", messages);
            MatroxSv2FirmwareComponents.UpdatePackageContents package = Package(folder);
            File.Copy(folder + "app.tar.gz", shell.Root + "/tmp/firmwareupdate/app.tar.gz");

            Assert.Equal(UpdateReturnState.Success, firmware.CanUpdate(package, UpdateParameters.Default));
            Assert.Contains("100 APP version 1.0 requires an update.", messages);
            Assert.Equal(UpdateReturnState.Success, firmware.PerformUpdate(package, UpdateParameters.Default, false));
            Assert.Contains(messages, message => message.StartsWith("90 APP updated to version 2.0 in "));
            Assert.Equal("2.0\n", shell["/etc/app-version"]);
            Assert.Equal("APP=2.0\n", shell["/rw/firmware/info3.gg"]);

            Assert.Equal(UpdateReturnState.UpdateNotRequired, Firmware(shell, "2", messages).CanUpdate(Package(folder), UpdateParameters.Default));
            Assert.Equal(UpdateReturnState.DeviceCannotBeUpdated, Firmware(shell, "4", messages).CanUpdate(Package(folder), UpdateParameters.Default));
        }
    }
}
