/*
 * Exercises the firmware-side classes: EDID loading, checksum and serial handling, product
 * information parsing, the device lock, persistent info files, legacy EDID flashing, package
 * validation and the full update flow. Classes that work over a device take DeviceShell.Run as
 * their command runner, so their shell commands act on files under the shell's temporary root.
 * Each test seeds files through the shell's indexer, drives the class, then checks the resulting
 * files or return values. The helpers build a valid EDID byte image, fresh temporary folders, an
 * application package with a tar archive, and a firmware object for a booted device.
 */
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
    /// The firmware logic as a caller drives it over a device's shell.
    /// </summary>
    public class FirmwareShellTests
    {
        /// <summary>
        /// A valid EDID: manufacturer "MTX", product 0x1234, digital input, and extension blocks
        /// tagged 2 with a 5 in their byte 126.
        /// </summary>
        private static byte[] EdidBytes(int blocks = 1)
        {
            // One 128-byte block per requested count, zero-filled before the fields below are set.
            var bytes = new byte[128 * blocks];
            new byte[] { 0, 255, 255, 255, 255, 255, 255, 0, 0x36, 0x98, 0x12, 0x34 }.CopyTo(bytes, 0);
            bytes[20] = 0x80;
            // The base block counts its extensions: four blocks gives 3.
            bytes[126] = (byte)(blocks - 1);
            for (int block = 0; block < blocks; block++)
            {
                if (block > 0)
                {
                    // Extension blocks start at offsets 128, 256 and so on.
                    bytes[block * 128] = 2;
                    bytes[block * 128 + 126] = 5;
                }
                // Makes each block's 128 bytes sum to a multiple of 256: if the first 127 bytes
                // sum to 300, 300 % 256 = 44 and the checksum is 212, for a total of 512. A sum
                // already divisible by 256 gives 256, which the byte cast turns into 0.
                bytes[block * 128 + 127] = (byte)(256 - bytes.Skip(block * 128).Take(127).Sum(b => b) % 256);
            }
            return bytes;
        }

        [Fact]
        public void EdidIsLoadedIdentifiedAndTakesASerialNumber()
        {
            // Opened by the path as given, under a folder with a capital letter and an upper-case extension.
            string file = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "Edid-" + Guid.NewGuid())).FullName + "/e.BIN";
            File.WriteAllBytes(file, EdidBytes());
            // A one-block file loaded this way yields 256 bytes of data, as the next assertions
            // show.
            var edid = new Edid(file, 2, true, true);
            Assert.Equal("MTX1234", edid.ID);
            Assert.Equal(256, edid.EdidData.Length);
            // The operator compares data, since it holds here for a separately built object and
            // fails once the serial has changed.
            Assert.True(edid == new Edid(EdidBytes(), 2, true));

            edid.UpdateEdidSerialNumber("AB12345");
            // A, B and a marker 31 in the third letter, then 12345: 0x007E3039 little-endian.
            Assert.Equal(new byte[] { 0x39, 0x30, 0x7E, 0x00 }, edid.EdidData.Skip(12).Take(4));
            Assert.True(edid != new Edid(EdidBytes(), 2, true));
            // Constructing from bytes rejects a bad checksum, so this round trip also shows the
            // serial update leaves a valid checksum.
            Assert.Equal(edid.EdidData, new Edid(edid.EdidData).EdidData);

            // A number too large for a two-letter serial leaves the EDID as it was.
            edid = new Edid(EdidBytes());
            edid.UpdateEdidSerialNumber("AB200000");
            Assert.Equal(EdidBytes(), edid.EdidData);

            // Cut to two blocks, the base block counts one extension and the kept one is intact.
            byte[] cut = new Edid(EdidBytes(4), 2).EdidData;
            // The count in byte 126 drops from 3 to 1 when four blocks are cut to two.
            Assert.Equal(1, cut[126]);
            Assert.Equal(EdidBytes(4).Skip(128).Take(128), cut.Skip(128));

            byte[] broken = EdidBytes();
            // Raising the checksum by one leaves the block sum off a multiple of 256.
            broken[127]++;
            Assert.Throws<FileLoadException>(() => new Edid(broken));
            File.Move(file, file + ".txt");
            // The same valid contents are refused once the file has a .txt extension.
            Assert.Throws<FileLoadException>(() => new Edid(file + ".txt"));
        }

        [Fact]
        public void ProductInformationEntriesAreReadByTag()
        {
            // Each entry is a two-byte little-endian tag, a length byte and that many data bytes:
            // tag 1 carries 34 12 and tag 2 carries four bytes. The trailing 0xFF 0xFF ends the
            // list, which is why only two entries are read.
            var structure = new MatroxProductInformationStructure(new byte[] { 0x01, 0x00, 2, 0x34, 0x12, 0x02, 0x00, 4, (byte)'P', (byte)'1', 0, (byte)'x', 0xFF, 0xFF });
            Assert.Equal(2, structure.Entries.Count);
            Assert.Equal(0x1234, structure.GetEntry(1));
            // The string stops at the zero byte, so the trailing 'x' of the four data bytes is not
            // part of it.
            Assert.Equal("P1", structure.GetStringEntry(2));
            // A tag that is not present reads as 0.
            Assert.Equal(0, structure.GetEntry(3));
            Assert.Equal("0x0001=34 12 ", structure.Entries[0].ToString());
        }

        [Fact]
        public void DeviceLockIsTakenCheckedTakenOverAndReleased()
        {
            var shell = new DeviceShell("/rw/firmware", "/tmp");
            // The lock issues its commands through the shell, so it reads and writes /rw/lock
            // under the temporary root.
            var deviceLock = new DeviceLock(shell.Run);
            Assert.True(deviceLock.Lock("192.0.2.7"));
            // The lock file holds the owner's address followed by a newline.
            Assert.Equal("192.0.2.7\n", shell["/rw/lock"]);
            Assert.True(deviceLock.IsAvailbleToMe("192.0.2.7"));
            Assert.False(deviceLock.IsAvailbleToMe("192.0.2.8"));
            // A second caller is refused while the lock is held, unless it forces the takeover as
            // on the next line.
            Assert.False(deviceLock.Lock("192.0.2.8"));
            Assert.True(deviceLock.Lock("192.0.2.8", true));
            Assert.Equal("192.0.2.8", deviceLock.LockAddress);
            // Forty minutes old, the lock is still within its hour.
            File.SetLastWriteTime(shell.Root + "/rw/lock", DateTime.Now.AddMinutes(-40));
            Assert.False(deviceLock.IsAvailbleToMe("192.0.2.7"));

            deviceLock.Unlock();
            Assert.False(deviceLock.IsLocked);
            Assert.True(deviceLock.IsAvailbleToMe("local"));
            // The log keeps the first holder's address followed by a space.
            Assert.Contains("192.0.2.7 ", shell["/rw/firmware/locks.log"]);
        }

        [Fact]
        public void PersistentInfoIsReadFromTheDeviceAndVersionsWrittenBack()
        {
            var shell = new DeviceShell("/etc/device", "/rw/firmware");
            // Device-level info lives in info1.gg and firmware versions in info3.gg; both are read
            // into one combined lookup.
            shell["/etc/device/info1.gg"] = "SerialNumber=AB10001\nHardwareVersion=2\n";
            shell["/rw/firmware/info3.gg"] = "SV2=1.0.0\nFPGA=5.0\n";
            var firmware = new MatroxSv2Firmware(shell.Run, (percent, message) => { }, "/tmp/", null);
            firmware.ProductInformation = new MatroxSv2Device.ProductInformation { OriginalProductInformation = new MatroxSv2FirmwareComponents.CustomizableInformation(), OemProductInformation = new MatroxSv2FirmwareComponents.CustomizableInformation() };
            DevicePersistentInfoUpdater info = firmware.DevicePersistentInfo;
            Assert.Equal("AB10001", info.GetValueFromCombinedPersistentInfo("SerialNumber"));
            // Names are looked up without regard to case, since "fpga" finds the FPGA entry.
            Assert.Equal("5.0", info.GetValueFromCombinedPersistentInfo("fpga"));

            // Entries written since, such as FPGA2, are kept.
            shell["/rw/firmware/info3.gg"] += "FPGA2=1.0\n";
            info.SetComponentVersion("Fpga", "5.1");
            info.CommitChangesToFile();
            // The line added after the file was read comes first, followed by the known entries in
            // their order with FPGA at its new value.
            Assert.Equal("FPGA2=1.0\nSV2=1.0.0\nFPGA=5.1\n", shell["/rw/firmware/info3.gg"]);

            // The deletion reaches the file without a further commit call.
            info.DeleteComponentEntry("FPGA");
            Assert.Equal("FPGA2=1.0\nSV2=1.0.0\n", shell["/rw/firmware/info3.gg"]);

            // Built from a list of pairs, the updater answers lookups without any device shell.
            var given = new DevicePersistentInfoUpdater(new List<MatroxSv2Device.NameValuePair> { new MatroxSv2Device.NameValuePair("HardwareVersion", "3") });
            Assert.Equal("3", given.GetValueFromCombinedPersistentInfo("HardwareVersion"));
        }

        [Fact]
        public void LegacyFirmwareFlashesAndReadsTheEdid()
        {
            // Folders for the two EEPROM devices and the GPIO line that the legacy flashing works
            // through.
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
            // The image written to the second EEPROM equals the file loaded the same way with the
            // device's serial applied.
            Assert.Equal(expected.EdidData, File.ReadAllBytes(shell.Root + "/sys/devices/platform/omap/omap_i2c.1/i2c-1/1-0051/eeprom"));
            // After flashing, the GPIO value file holds 0.
            Assert.Equal("0\n", shell["/sys/class/gpio/gpio16/value"]);

            Assert.Equal(expected.EdidData, firmware.GetEdid());
        }

        private static string NewFolder()
        {
            // The trailing slash lets callers append file names directly.
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName + "/";
        }

        [Fact]
        public void PackageFilesAreValidatedInTheirOwnFolder()
        {
            var components = new MatroxSv2FirmwareComponents();
            var packages = new List<MatroxSv2FirmwareComponents.UpdatePackageContents>();
            var folders = new List<string>();
            // Lower-case hex MD5 of "first"; both packages declare it, so only the first folder's
            // app.bin matches.
            string md5 = string.Concat(System.Security.Cryptography.MD5.Create().ComputeHash(System.Text.Encoding.ASCII.GetBytes("first")).Select(b => b.ToString("x2")));
            foreach (string content in new[] { "first", "other" })
            {
                string folder = NewFolder();
                folders.Add(folder);
                File.WriteAllText(folder + "app.bin", content);
                File.WriteAllText(folder + "app.xml", "<Package><ProductIdentifier>P1</ProductIdentifier><Firmware><PrimaryComponent /><Name>SV2</Name><Version>1</Version>" +
                    "<File>app.bin</File><Size>5</Size><MD5>" + md5 + "</MD5></Firmware></Package>");
                // Each folder holds one package description, and Single fails otherwise.
                packages.Add(components.ReadContentsFile(folder).Single());
            }

            // A support file without its MD5 fails, and the next validation still runs.
            packages[0].SupportFileList.Add(new MatroxSv2FirmwareComponents.SupportFile { Name = "app.bin", Size = 5 });
            Assert.ThrowsAny<Exception>(() => components.ValidateComponents(folders[0], packages[0], null));
            packages[0].SupportFileList.Clear();
            // Clearing the bad entry lets the same package validate, so the earlier failure left
            // nothing behind that blocks it.
            Assert.True(components.ValidateComponents(folders[0], packages[0], null));
            // The same name in another folder is checked on its own.
            Assert.False(components.ValidateComponents(folders[1], packages[1], null));
        }

        private static MatroxSv2FirmwareComponents.UpdatePackageContents Package(string folder)
        {
            // Reusing an existing description gives later calls the same package without
            // rebuilding the archive.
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
            // The archive holds etc/app-version relative to the files folder, so extracting it at
            // a root places the file at /etc/app-version.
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
            // Empty files stand for the disk devices that the package's DevicePath names.
            shell["/dev/mmcblk0"] = "";
            shell["/etc/app-version"] = "1.0\n";
            string folder = NewFolder();
            var messages = new List<string>();
            MatroxSv2Firmware firmware = Firmware(shell, "2", messages);
            MatroxSv2FirmwareComponents.UpdatePackageContents package = Package(folder);
            // CanUpdate and PerformUpdate read the archive from the device's update folder.
            File.Copy(folder + "app.tar.gz", shell.Root + "/tmp/firmwareupdate/app.tar.gz");

            Assert.Equal(UpdateReturnState.Success, firmware.CanUpdate(package, UpdateParameters.Default));
            // The check reads the device's 1.0 through the package's version command and reports
            // it at 100 percent.
            Assert.Contains("100 APP version 1.0 requires an update.", messages);
            Assert.Equal(UpdateReturnState.Success, firmware.PerformUpdate(package, UpdateParameters.Default, false));
            Assert.Contains(messages, message => message.StartsWith("90 APP updated to version 2.0 in "));
            // Extraction rewrote the version file under the shell root, and info3.gg records the
            // new version.
            Assert.Equal("2.0\n", shell["/etc/app-version"]);
            Assert.Equal("APP=2.0\n", shell["/rw/firmware/info3.gg"]);

            Assert.Equal(UpdateReturnState.UpdateNotRequired, Firmware(shell, "2", messages).CanUpdate(Package(folder), UpdateParameters.Default));
            // Hardware version 4 exceeds the package's MaximumHardwareVersion of 3.
            Assert.Equal(UpdateReturnState.DeviceCannotBeUpdated, Firmware(shell, "4", messages).CanUpdate(Package(folder), UpdateParameters.Default));

            // On a partition that cannot be mounted, the update stops as failed.
            shell["/rw/firmware/info3.gg"] = "APP=1.0\n";
            shell["/etc/app-version"] = "1.0\n";
            package = Package(folder);
            package.FirmwareComponentList[0].Path = "p4";
            // File.Copy without overwrite throws if the target exists, so the earlier archive must
            // be gone from the update folder by now.
            File.Copy(folder + "app.tar.gz", shell.Root + "/tmp/firmwareupdate/app.tar.gz");
            firmware = Firmware(shell, "2", messages);
            Assert.Equal(UpdateReturnState.Success, firmware.CanUpdate(package, UpdateParameters.Default));
            Assert.Equal(UpdateReturnState.AbortedComponentUpdateFailed, firmware.PerformUpdate(package, UpdateParameters.Default, false));

            // So does a partition that cannot be made on a disk the device did not boot from.
            folder = NewFolder();
            // A partition component numbered 1 on /dev/sda, while the device booted from
            // /dev/mmcblk0.
            File.WriteAllText(folder + "disk.xml", "<Package><ProductIdentifier>P100</ProductIdentifier><MaximumHardwareVersion>3</MaximumHardwareVersion><DevicePath>/dev/sda</DevicePath>" +
                "<Partition><PrimaryComponent /><Name>DATA</Name><Group>SV2</Group><Version>100</Version><Path>1</Path></Partition></Package>");
            shell["/dev/sda"] = "";
            package = new MatroxSv2FirmwareComponents().ReadContentsFile(folder).Single();
            firmware = Firmware(shell, "2", messages);
            Assert.Equal(UpdateReturnState.Success, firmware.CanUpdate(package, UpdateParameters.Default));
            Assert.Equal(UpdateReturnState.AbortedComponentUpdateFailed, firmware.PerformUpdate(package, UpdateParameters.Default, false));
        }
    }
}
