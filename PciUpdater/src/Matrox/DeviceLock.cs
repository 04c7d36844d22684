using System;
using System.Collections.Generic;

namespace Matrox
{
	/// <summary>
	/// Implements the device locking required by Matrox devices to update their embedded software
	/// </summary>
	public class DeviceLock : IDeviceLock
	{
		protected readonly static log4net.ILog Log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		private RunCommands commandDelegate;
		private string lockFile;
		private int lockExpirationMinutes;

		// The default lockFile value is /rw/lock for the MatroxSv2 device
		public DeviceLock(RunCommands commandDelegate, string lockFile = "/rw/lock", int lockExpirationMinutes = 60)
		{
			this.commandDelegate = commandDelegate;
			this.lockFile = lockFile;
			this.lockExpirationMinutes = lockExpirationMinutes;
		}

		/// <summary>
		/// Determine if the device is locked
		/// </summary>
		/// <returns>True if the device is locked with some valid string, False if unlocked or contains a bad, unreadable address</returns>
		public bool IsLocked
		{
			get
			{
				return LockAddress != string.Empty;
			}
		}

		/// <summary>
		/// Get the owner of the lock
		/// </summary>
		/// <returns>the address of the party that locked the device, empty string if no lock present</returns>
		public string LockAddress
		{
			get
			{
				Log.Debug("Entering DeviceLock.LockAddress");
				string lockValue = string.Empty;
				int result = -1;
				List<string> outputText = new List<string>();
				List<string> localOutput;
				int iterations = 0;

				////////////////////////////////////////////////////////////////////
				// Read /rw/lock to see if anyone else has locked the device      //
				////////////////////////////////////////////////////////////////////
				outputText.Add("cat " + lockFile);
				outputText.Add("echo $?");  //For determining if file didn't exist
				// Loops until the command returns at least one line; a device that never answers
				// keeps this getter spinning.
				while (iterations == 0) //Ensure we got some response
				{
					result = commandDelegate(outputText, out localOutput);
					iterations = localOutput.Count;
					if (result == 0 && iterations > 0)
					{
						// Only a value starting with "local" or splitting into exactly four
						// dot-separated parts counts as a lock; anything else reads as unlocked.
						if (localOutput[0].StartsWith("local"))
						{
							lockValue = localOutput[0];
						}
						else
						{
							string[] nodes = localOutput[0].Split('.');
							if (nodes.Length == 4)
							{
								lockValue = localOutput[0];
							}
						}
					}
				}

				////////////////////////////////////////////////////////////////////
				// If there is an old lock expire it after lockExpirationMinutes   //
				////////////////////////////////////////////////////////////////////
				if (lockValue != string.Empty) // if there is a lock ...
				{
					iterations = 0;
					outputText.Clear();
					outputText.Add("date +%s -r " + lockFile); // Last access time of /rw/lock in seconds since 1970
					outputText.Add("date +%s");  // Now in seconds since 1970
					while (iterations == 0)
					{
						result = commandDelegate(outputText, out localOutput);
						iterations = localOutput.Count;
						if (result == 0 && iterations == 2) // If got both responses...
						{
							bool expired = false;
							try
							{
								long lastAccessTime = Convert.ToInt64(localOutput[0]);
								long currentTime = Convert.ToInt64(localOutput[1]);
								long elapsedTime = currentTime - lastAccessTime;
								// The limit is lockExpirationMinutes * 60 seconds, so the default
								// 60 gives 3600 s (an hour). A clock earlier than the file
								// time also counts as expired.
								expired = currentTime < lastAccessTime || elapsedTime > lockExpirationMinutes * 60L;
							}
							catch
							{
								// Unparsable date output is treated as an expired lock, so a
								// garbled reply clears the lock.
								expired = true;
							}

							if (expired)
							{
								// Reading the lock state can delete the lock file and stop the FTP
								// server as a side effect.
								Unlock();
								lockValue = string.Empty;
							}
						}
					}
				}

				Log.Debug("Exiting DeviceLock.LockAddress with address=" + lockValue);
				return lockValue; // Empty string indicates unlocked
			}
		}

		/// <summary>
		/// Determine if the device is locked by someone else
		/// </summary>
		/// <param name="address"> The address of the current user of the device</param>
		/// <returns>True if the device is locked with some valid string that does not match the one provided, False if unlocked or is ours</returns>
		public bool IsAvailbleToMe(string address)
		{
			string foundLockValue = this.LockAddress;
			// Removes the cl and ct files whenever a non-local user finds the device unlocked,
			// before the caller has taken the lock.
			if (foundLockValue == string.Empty && address != "local")
			{
				List<string> commands = new List<string>();
				commands.Add("rm /rw/firmware/cl");
				commands.Add("rm /rw/firmware/ct");
				List<string> commandOutput;
				commandDelegate(commands, out commandOutput);
			}
			return (foundLockValue == string.Empty) || (foundLockValue == address);
		}

		/// <summary>
		/// Lock the device to the given address
		/// </summary>
		/// <param name="address">The address of the current user of the device</param>
		/// <returns>True if the lock operation succeeded, false if not available</returns>
		public bool Lock(string address, bool allowLockTakeOver = false)
		{
			Log.Debug("Entering DeviceLock.Lock with address=" + address);
			bool lockSuccessful = false;
			// With allowLockTakeOver set, the current owner is not checked and any existing lock
			// is overwritten.
			bool lockIsAvailbleToMe = allowLockTakeOver || IsAvailbleToMe(address);

			if (lockIsAvailbleToMe)
			{
				// Update /rw/lock to show this user as the current owner
				List<string> outputText = new List<string>();
				outputText.Add("echo '" + EscapeSingleQuoted(address) + "' > " + lockFile);
				outputText.Add("echo '" + EscapeSingleQuoted(address) + " " + DateTime.Now.ToString() + "' >> /rw/firmware/locks.log");
				outputText.Add("echo $?");
				List<string> localOutput;
				int iterations = 0;
				int result = -1;
				// Retries until the device both answers and reports success; the method only
				// returns true and never false once the lock is attempted.
				while (iterations == 0 || result != 0)
				{
					result = commandDelegate(outputText, out localOutput);
					iterations = localOutput.Count;
				}
				lockSuccessful = true;
			}

			Log.Debug("Exiting DeviceLock.Lock with lockSuccessful=" + lockSuccessful.ToString());
			return lockSuccessful;
		}

		/// <summary>
		/// Unlock the device
		/// </summary>
		public void Unlock()
		{
			Log.Debug("Entering DeviceLock.Unlock");
			List<string> outputText = new List<string>();
			// The FTP server is stopped before the lock file is removed, so releasing the lock
			// also ends any transfer in progress.
			outputText.Add("kill $(cat /tmp/FTP_pid)"); //Stop the FTP server if it is running
			outputText.Add("rm " + lockFile);           // Delete /rw/lock
			outputText.Add("sync");                     // flush to disk/SD card
			outputText.Add("echo $?");
			List<string> localOutput;
			int iterations = 0;
			int result = -1;
			while (iterations == 0 || result != 0)
			{
				result = commandDelegate(outputText, out localOutput);
				iterations = localOutput.Count;
			}
			Log.Debug("Exiting DeviceLock.Unlock");
		}

		/// <summary>
		/// Prepares a value for use inside a single-quoted shell argument
		/// </summary>
		private static string EscapeSingleQuoted(string value)
		{
			// Ends the quoted string, emits an escaped quote and reopens it, so a value with '
			// stays one argument; null becomes empty.
			return (value ?? string.Empty).Replace("'", "'\\''");
		}
	}
}
