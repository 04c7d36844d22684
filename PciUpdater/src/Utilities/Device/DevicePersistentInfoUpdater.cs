/*
 * Keeps device information as upper-cased name/value dictionaries and writes it back to the
 * device's storage by building shell command lists that the firmware object runs. Component
 * versions are changed in memory through SetComponentVersion, which raises ComponentListChanged.
 * CommitChangesToFile then acts only while that flag is set: it checks or regenerates the product
 * file info1.gg, merges OEM values into info2.gg, and rewrites info3.gg, working on the standard,
 * maintenance and read-write partitions. It clears the flag at the end. File reads go through
 * GetPersistentInfoFromFile, which uses ls followed by cat.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Matrox;

namespace Utilities.Device
{
	public class DevicePersistentInfoUpdater : DevicePersistentInfoBase
	{
		#region Private Constants
		/// <summary>
		/// Device nodes of the three partitions. GetPartitionMountPath and MountPartition take
		/// these to find or mount the place where each partition's files appear.
		/// </summary>
		private const string MaintenanceFileSystemDevice = @"/dev/mmcblk0p1";
		private const string ReadWriteFileSystemDevice = @"/dev/mmcblk0p2";
		private const string StandardFileSystemDevice = @"/dev/mmcblk0p3";
		private const string Info1File = "info1.gg";
		private const string Info2File = "info2.gg";
		private const string Info3File = "info3.gg";
		private const string InfoFolder = @"/etc/device/"; 
		#endregion
		
		/// <summary>
		/// Set only by the first constructor. GetPersistentInfoFromFile returns an empty dictionary
		/// while this is null, but DeleteComponentEntry and CommitChangesToFile call it directly.
		/// </summary>
		public MatroxSv2Firmware firmware;

		public DevicePersistentInfoUpdater(MatroxSv2Firmware matroxSv2Firmware)
			: base()
		{
			// Assigned before Initialize, so any override reached from there, such as
			// GetPersistentInfoFromFile, already sees the firmware object.
			firmware = matroxSv2Firmware;
			Initialize();
		}

		public DevicePersistentInfoUpdater(List<MatroxSv2Device.NameValuePair> infoList)
			: base()
		{
			// Fills only CombinedPersistentInfo from the given pairs. Initialize is not called and
			// firmware stays null.
			foreach (var info in infoList)
			{
				// Names are upper-cased as every lookup does. A duplicate name throws.
				CombinedPersistentInfo.Add(info.Name.ToUpperInvariant(), info.Value);
			}
		}

		private DevicePersistentInfoUpdater()
			: base()
		{
		}

		/// <summary>
		/// Raised by SetComponentVersion when a version is added or changed. CommitChangesToFile
		/// checks it, and clears it once its commands have been run.
		/// </summary>
		public bool ComponentListChanged { get; set; }

		/// <summary>
		/// Sets the component version.
		/// </summary>
		/// <param name="componentName">Name of the component.</param>
		/// <param name="componentVersion">The component version.</param>
		public void SetComponentVersion(string componentName, string componentVersion)
		{
			string currentVersion = null;
			// Keys are stored upper-cased, so a name matches in any case. For example, with
			// "CODEC"="1.1" stored, ("codec","1.2") replaces the value and raises the flag;
			// ("codec","1.1") changes nothing.
			if (PersistentInfo3.TryGetValue(componentName.ToUpperInvariant(), out currentVersion))
			{
				if (currentVersion != componentVersion)
				{
					PersistentInfo3[componentName.ToUpperInvariant()] = componentVersion;
					ComponentListChanged = true;
				}
			}
			else
			{
				PersistentInfo3.Add(componentName.ToUpperInvariant(), componentVersion);
				ComponentListChanged = true;
			}
		}

		public List<MatroxSv2Device.NameValuePair> GetComponentVersionList()
		{
			List<MatroxSv2Device.NameValuePair> nameValuePairs = new List<MatroxSv2Device.NameValuePair>();
			// Builds a new list on each call, with the keys in their stored upper-case form.
			foreach (var kvp in PersistentInfo3)
			{
				nameValuePairs.Add(new Matrox.MatroxSv2Device.NameValuePair(kvp.Key, kvp.Value));
			}
			return nameValuePairs;
		}

		/// <summary>
		/// Deletes the component entry.
		/// </summary>
		/// <param name="componentName">Name of the component.</param>
		public void DeleteComponentEntry(string componentName)
		{
			// Edits only the info3.gg file on the read-write partition; PersistentInfo3 is left as
			// it is. Nothing happens if the partition has no mount path or the file cannot be
			// read.
			string filePath = firmware.GetPartitionMountPath(ReadWriteFileSystemDevice);
			if (!string.IsNullOrWhiteSpace(filePath))
			{
				filePath = filePath + "/firmware/info3.gg";
				List<string> text = null;
				firmware.RunCommand("cat " + filePath + " ; echo $?", out text);
				// The last line is the exit status of cat printed by echo $?. It is removed before
				// the remaining lines are parsed as file content.
				if (text[text.Count - 1] == "0")
				{
					text.RemoveAt(text.Count - 1);
					bool found = false;
					for (int i = 0; i < text.Count; i++)
					{
						// Compares the text before the first '=' without regard to case. Every
						// match is removed, not just the first: with lines A=1, B=2, a=3, deleting
						// "a" leaves only B=2. The i-- keeps the index on the line that moved into
						// the removed slot.
						string[] s = text[i].Split('=');
						if (s[0].ToUpper() == componentName.ToUpper())
						{
							text.RemoveAt(i);
							i--;
							found = true;
						}
					}
					if (found)
					{
						List<string> outText = new List<string>();
						// Rewrites the file from scratch. It is removed, and then each kept line
						// is appended with >>, so the order of lines is preserved.
						outText.Add("rm " + filePath);
						foreach (var line in text)
						{
							outText.Add("echo '" + EscapeSingleQuoted(line) + "' >> " + filePath);
						}
						outText.Add("echo $?");
						firmware.RunCommands(outText, out text);
					}
				}
			}
		}

		public void CommitChangesToFile()
		{
			// All writing, including info1 and info2, happens only while ComponentListChanged is
			// set.
			if (ComponentListChanged)
			{
				List<string> response = null;
				List<string> commands = new List<string>();

				string filePath = firmware.GetPartitionMountPath(ReadWriteFileSystemDevice);
				if (!string.IsNullOrWhiteSpace(filePath))
				{
					// filePath now ends in "/firmware/" under the read-write mount, and the info
					// file names are appended to it directly.
					filePath += "/firmware/";

					//On cobalt 4/12/16, when a PAR is installed the firmware will first run the product identification module
					//    so we need to make sure the additional info is NOT written to /rw/firmware. It goes directly to /etc/device/info?.gg.
					//Write the device info as provided by the manufacturer (via par)
					if (!string.IsNullOrWhiteSpace(firmware.ProductInformation.OriginalProductInformation.Manufacturer))
					{
						bool info1FromPar = false;
						// ls -l puts the path last on its line. For a symbolic link the last token
						// is the link target, and for a plain file it is the file itself. That
						// path is then checked for existence and for a ProductName line, which
						// sets info1FromPar.
						if (!firmware.ModifyParFile)
						{
							firmware.RunCommand("ls -l " + filePath + Info1File + " ; echo $?", out response);
							if (response[response.Count - 1] == "0")
							{
								string[] infoFilePath = response[0].Split(new string[]{" "}, System.StringSplitOptions.RemoveEmptyEntries);
								firmware.RunCommand("ls " + infoFilePath[infoFilePath.Length - 1] + " >& /dev/null 2> /dev/null ; echo $?", out response);
								if (response[0] == "0")
								{
									firmware.RunCommand("cat " + infoFilePath[infoFilePath.Length - 1], out response);
									foreach (var responseLine in response)
									{
										if (responseLine.ToUpper().StartsWith("PRODUCTNAME"))
										{
											info1FromPar = true;
											break;
										}
									}
								}
							}
						}

						//else read the info file contains the factory setting
						if (!info1FromPar)
						{
							// With no usable info1 from the firmware folder, the standard and the
							// maintenance partitions are each checked for an info1.gg that has a
							// ProductName line. Both are mounted here with false as the second
							// argument.
							bool info1FromStandardPartition = false;

							string filePathToFileSystem = firmware.MountPartition(StandardFileSystemDevice, false);
							if (!string.IsNullOrWhiteSpace(filePathToFileSystem))
							{
								firmware.RunCommand("ls " + filePathToFileSystem + @"/etc/device/info1.gg" + " >& /dev/null 2> /dev/null ; echo $?", out response);
								if (response[0] == "0")
								{
									firmware.RunCommand("cat " + filePathToFileSystem + @"/etc/device/info1.gg", out response);
									foreach (var responseLine in response)
									{
										if (responseLine.ToUpper().StartsWith("PRODUCTNAME"))
										{
											info1FromStandardPartition = true;
											break;
										}
									}
								}
							}

							bool info1FromMaintenancePartition = false;
							string maintenanceFilePath = firmware.MountPartition(MaintenanceFileSystemDevice, false);
							if (!string.IsNullOrWhiteSpace(maintenanceFilePath))
							{
								firmware.RunCommand("ls " + maintenanceFilePath + @"/etc/device/info1.gg" + " >& /dev/null 2> /dev/null ; echo $?", out response);
								if (response[0] == "0")
								{
									firmware.RunCommand("cat " + maintenanceFilePath + @"/etc/device/info1.gg", out response);
									foreach (var responseLine in response)
									{
										if (responseLine.ToUpper().StartsWith("PRODUCTNAME"))
										{
											info1FromMaintenancePartition = true;
											break;
										}
									}
								}
							}

							// If a valid file exists and we didn't check for the PAR option
							// We need to copy the valid file between partitions
							if (!firmware.ModifyParFile && (info1FromStandardPartition || info1FromMaintenancePartition))
							{
								// A valid file is copied to the other partition, remounted with
								// true. The standard partition wins when both are valid. The
								// info?\.gg pattern copies every matching info file, not just
								// info1.
								if (info1FromStandardPartition)
								{
									maintenanceFilePath = firmware.MountPartition(MaintenanceFileSystemDevice, true);

									if (!string.IsNullOrWhiteSpace(maintenanceFilePath))
									{
										firmware.RunCommand("mkdir -p " + maintenanceFilePath + InfoFolder + @" ; cp " + filePathToFileSystem + @"/etc/device/info?\.gg " + maintenanceFilePath + InfoFolder);
									}
								}
								else
								{
									filePathToFileSystem = firmware.MountPartition(StandardFileSystemDevice, true);

									if (!string.IsNullOrWhiteSpace(filePathToFileSystem))
									{
										firmware.RunCommand("mkdir -p " + filePathToFileSystem + InfoFolder + @" ; cp " + maintenanceFilePath + @"/etc/device/info?\.gg " + filePathToFileSystem + InfoFolder);
									}
								}
							}
							else
							{
								// Otherwise create the file in the standard location (as was done in SV2)
								filePathToFileSystem = firmware.MountPartition(StandardFileSystemDevice, true);

								if (!string.IsNullOrWhiteSpace(filePathToFileSystem))
								{
									// Regenerates info1.gg from ProductInformation.
									// ModelDescription is picked from the original model list by
									// SubsysID, and every value is escaped for the single quotes
									// around it.
									string info1Path = filePathToFileSystem + @"/etc/device/info1.gg";
									commands.Add("mkdir -p " + filePathToFileSystem + InfoFolder);
									commands.Add("rm -f " + info1Path);
									commands.Add(@"echo 'ProductName=" + EscapeSingleQuoted(firmware.ProductInformation.ProductIdentifier) + @"' > " + info1Path);
									commands.Add(@"echo 'HardwareVersion=" + EscapeSingleQuoted(Convert.ToString(firmware.ProductInformation.HardwareRevision)) + @"' >> " + info1Path);
									commands.Add(@"echo 'SerialNumber=" + EscapeSingleQuoted(firmware.ProductInformation.SerialNumber) + @"' >> " + info1Path);
									commands.Add(@"echo 'PcbNumber=" + EscapeSingleQuoted(firmware.ProductInformation.PcbNumber) + @"' >> " + info1Path);
									commands.Add(@"echo 'SubsysID=" + EscapeSingleQuoted(Convert.ToString(firmware.ProductInformation.SubsysID)) + @"' >> " + info1Path);
									commands.Add(@"echo 'UPnPDevicePrefix=" + EscapeSingleQuoted(firmware.ProductInformation.OriginalProductInformation.UpnpIdentifier) + @"' >> " + info1Path);
									commands.Add(@"echo 'Manufacturer=" + EscapeSingleQuoted(firmware.ProductInformation.OriginalProductInformation.Manufacturer) + @"' >> " + info1Path);
									commands.Add(@"echo 'ManufacturerUrl=" + EscapeSingleQuoted(firmware.ProductInformation.OriginalProductInformation.ManufacturerUrl) + @"' >> " + info1Path);
									commands.Add(@"echo 'ModelDescription=" + EscapeSingleQuoted(MatroxSv2FirmwareComponents.GetModelFromList(firmware.ProductInformation.OriginalProductInformation.ModelList, firmware.ProductInformation.SubsysID)) + @"' >> " + info1Path);
									commands.Add(@"echo 'ModelUrl=" + EscapeSingleQuoted(firmware.ProductInformation.OriginalProductInformation.ModelUrl) + @"' >> " + info1Path);
									commands.Add(@"chmod 0444 " + info1Path);   // Make sure the info1 file is read only. After a PAR installation the device will be reset and the older firmware will fail.
									commands.Add("echo $?");

									firmware.RunCommands(commands, out response);
									commands.Clear();

									// Write the info1 file to the firmware so any subsequent uploads can reuse unmodified data
									maintenanceFilePath = firmware.MountPartition(MaintenanceFileSystemDevice, true);
									if (!string.IsNullOrWhiteSpace(maintenanceFilePath))
									{
										firmware.RunCommand("mkdir -p " + maintenanceFilePath + @"/etc/device/" + @" ; rm -f " + maintenanceFilePath + @"/etc/device/info1.gg" + @" ; cp " + filePathToFileSystem + @"/etc/device/info1.gg" + " " + maintenanceFilePath + InfoFolder, out response);
									}
								}
							}

							// create the symbolic link to the info1.gg file
							commands.Add(@"rm " + filePath + Info1File);
							// The old name is removed first so that ln -s can create the link. The
							// link in the firmware folder points at /etc/device/info1.gg, and it
							// is rebuilt whenever info1FromPar is false.
							commands.Add(@"ln -s /etc/device/info1.gg " + filePath + @"info1.gg ; echo $?");
							firmware.RunCommands(commands, out response);
							commands.Clear();
						}
					}


					//Update a SSC with Oem info if the device is NOT legacy
					bool info2Dirty = false;
					bool removeInfo2 = false;

					if (!string.IsNullOrWhiteSpace(firmware.ProductInformation.OemProductInformation.Manufacturer))
					{
						// ProductName and ModelDescription both come from GetModelFromList over
						// the OEM model list, and are null when that list is empty.
						string[] keyNames = new string[] { "ProductName", "UPnPDevicePrefix", "Manufacturer", "ManufacturerUrl", "ModelDescription", "ModelUrl" };
						foreach (var key in keyNames)
						{
							string value = null;
							switch (key)
							{
								case "ProductName":
									value = (firmware.ProductInformation.OemProductInformation.ModelList.Count > 0) ? MatroxSv2FirmwareComponents.GetModelFromList(firmware.ProductInformation.OemProductInformation.ModelList, firmware.ProductInformation.SubsysID) : null;
									break;

								case "UPnPDevicePrefix":
									value = firmware.ProductInformation.OemProductInformation.UpnpIdentifier;
									break;

								case "Manufacturer":
									value = firmware.ProductInformation.OemProductInformation.Manufacturer;
									break;

								case "ManufacturerUrl":
									value = firmware.ProductInformation.OemProductInformation.ManufacturerUrl;
									break;

								case "ModelDescription":
									value = (firmware.ProductInformation.OemProductInformation.ModelList.Count > 0) ? MatroxSv2FirmwareComponents.GetModelFromList(firmware.ProductInformation.OemProductInformation.ModelList, firmware.ProductInformation.SubsysID) : null;
									break;

								case "ModelUrl":
									value = firmware.ProductInformation.OemProductInformation.ModelUrl;
									break;
							}

							// A blank value is never written, and neither is a value equal to the
							// one already stored under the upper-cased key. Anything else
							// overwrites PersistentInfo2 and marks info2 for rewriting.
							bool skip = false;
							if (string.IsNullOrWhiteSpace(value))
							{
								skip = true;
							}
							else
							{
								string info2Value = null;
								if (PersistentInfo2.TryGetValue(key.ToUpper(), out info2Value))
								{
									skip = (info2Value == value);
								}
							}

							if (!skip)
							{
								PersistentInfo2[key.ToUpper()] = value;
								info2Dirty = true;
							}
						}
					}
					else if (MatroxSv2Firmware.Rebrand)
					{
						// No OEM info: remove an existing info2 file
						firmware.RunCommand("ls /etc/device/info2.gg >& /dev/null 2> /dev/null ; echo $?", out response);
						// The check runs against /etc/device/info2.gg as seen by the running
						// shell, not against a mounted partition path.
						if (response[0] == "0")
						{
							info2Dirty = true;
							removeInfo2 = true;
						}
					}


					// Write the OEM info, combined with generic info to the embedded target
					if (info2Dirty)
					{
						var filePathToFileSystem = firmware.MountPartition(StandardFileSystemDevice, true);
						if (!string.IsNullOrWhiteSpace(filePathToFileSystem))
						{
							string info2Path = filePathToFileSystem + @"/etc/device/info2.gg";
							commands.Add("mkdir -p " + filePathToFileSystem + InfoFolder);
							commands.Add("rm -f " + info2Path);
							// With removeInfo2 set, the file is only deleted. Otherwise it is
							// rebuilt from the whole of PersistentInfo2, not just the keys changed
							// above.
							if (!removeInfo2)
							{
								foreach (var kvp in PersistentInfo2)
								{
									commands.Add(@"echo '" + EscapeSingleQuoted(kvp.Key) + "=" + EscapeSingleQuoted(kvp.Value)  + @"' >> " + info2Path);
								}
							}
							commands.Add("echo $?");

							firmware.RunCommands(commands, out response);
							commands.Clear();

							// Write the generic info
							var maintenanceFilePath = firmware.MountPartition(MaintenanceFileSystemDevice, true);
							if (!string.IsNullOrWhiteSpace(maintenanceFilePath))
							{
								// The maintenance partition's info2.gg is deleted, and is then
								// replaced with the new standard-partition copy unless info2 is
								// being removed.
								firmware.RunCommand("mkdir -p " + maintenanceFilePath + @"/etc/device/ ; rm -f " + maintenanceFilePath + @"/etc/device/info2.gg", out response);
								if (!removeInfo2)
								{
									firmware.RunCommand("cp " + filePathToFileSystem + @"/etc/device/info2.gg " + maintenanceFilePath + InfoFolder, out response);
								}
							}
						}
					}


					// Write the component information to the device firmware folder
					var filePath2 = filePath + Info3File;
					// Merges the existing info3.gg with PersistentInfo3. For example, a file
					// holding CODEC=1.1 and DSP=2, with CODEC=1.2 in memory, gives rm, then echo
					// 'DSP=2', then echo 'CODEC=1.2'.
					firmware.RunCommand("cat " + filePath2 + " ; echo $?", out response);
					commands.Add("rm " + filePath + "info3.gg >& /dev/null");   // we no longer use the unalterable info3 file located in the mounted file system
					// The shell status from echo $? is the last line; kept lines are appended only
					// if that line is "0".
					if (response[response.Count - 1] == "0")
					{
						response.RemoveAt(response.Count - 1);
						
						foreach (var line in response)
						{
							bool found = false;
							foreach (var kvp in PersistentInfo3)
							{
								//delete the entries we may have changed
								if (line.StartsWith(kvp.Key + "="))
								{
									found = true;
									break;
								}
							}
							if (!found)
								commands.Add("echo '" + EscapeSingleQuoted(line) + "' >> " + filePath2);
						}

					}
					// Every in-memory entry is appended after the kept lines. If cat failed, these
					// are the only lines written.
					foreach (var kvp in PersistentInfo3)
					{
						commands.Add("echo '" + EscapeSingleQuoted(kvp.Key) + "=" + EscapeSingleQuoted(kvp.Value) + @"' >> " + filePath2);
					}
					commands.Add("echo $?");

					firmware.RunCommands(commands, out response);

					// Cleared after the commands run, without looking at the response.
					ComponentListChanged = false;
				}
			}
		}

		/// <summary>
		/// Prepares a value for use inside a single-quoted shell argument
		/// </summary>
		private static string EscapeSingleQuoted(string value)
		{
			// Each ' becomes '\'' (close the quote, an escaped quote, reopen), so "it's" inside
			// single quotes is written as it'\''s. Null is treated as an empty string.
			return (value ?? string.Empty).Replace("'", "'\\''");
		}

		/// <summary>
		///  Reads the name/value pairs stored in the given file on the device.
		/// </summary>
		/// <returns>A dictionary containing the contents of the file, keyed by upper-case name</returns>
		protected override Dictionary<string, string> GetPersistentInfoFromFile(string filePath)
		{
			// Returns an empty dictionary when firmware is null or the ls check does not print "0"
			// first.
			var data = new Dictionary<string, string>();
			if (firmware != null)
			{
				List<string> text = null;
				firmware.RunCommand("ls " + filePath + " >& /dev/null 2> /dev/null ; echo $?", out text);

				if (text[0] == "0")
				{
					firmware.RunCommand(@"cat " + filePath, out text);
					foreach (var line in text)
					{
						if (line.Contains("="))
						{
							// The line is split at the first '=' only, so "A=b=c" gives key A and
							// value "b=c". A blank value is stored as null, a blank name is
							// skipped, and a later duplicate name overwrites an earlier one.
							string[] nameValuePair = line.Split(new char[] { '=' }, 2);
							if (!string.IsNullOrWhiteSpace(nameValuePair[0]))
								data[nameValuePair[0].ToUpperInvariant()] = string.IsNullOrWhiteSpace(nameValuePair[1]) ? null : nameValuePair[1];
						}
					}
				}
			}
			return data;
		}
	}
}
