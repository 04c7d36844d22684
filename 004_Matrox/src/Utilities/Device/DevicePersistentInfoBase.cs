using System;
using System.Collections.Generic;

namespace Utilities.Device
{
	public abstract class DevicePersistentInfoBase
	{
		#region protected Data Members
		protected static readonly string Info1 = @"/etc/device/info1.gg";
		protected static readonly string Info1Alt = @"/rw/firmware/info1.gg";
		protected static readonly string Info2 = @"/etc/device/info2.gg";
		protected static readonly string Info2Alt = @"/rw/firmware/info2.gg";
		protected static readonly string Info3 = @"/rw/firmware/info3.gg"; 
		#endregion

		public DevicePersistentInfoBase()
		{
			PersistentInfo1 = new Dictionary<string, string>();
			PersistentInfo2 = new Dictionary<string, string>();
			PersistentInfo3 = new Dictionary<string, string>();
			CombinedPersistentInfo = new Dictionary<string, string>();
		}

		protected Dictionary<string, string> PersistentInfo1
		{
			get;
			private set;
		}

		protected Dictionary<string, string> PersistentInfo2
		{
			get;
			private set;
		}

		protected Dictionary<string, string> PersistentInfo3
		{
			get;
			private set;
		}

		protected Dictionary<string, string> CombinedPersistentInfo 
		{ 
			get; 
			private set; 
		}

		protected abstract Dictionary<string, string> GetPersistentInfoFromFile(string filePath);

		public string GetDictionaryValueOrDefault(System.Collections.Generic.Dictionary<string, string> dict, string key, string defaultValue = null)
		{
			string retVal;
			// Keys are looked up upper-cased, so the dictionaries must be filled with upper-case
			// keys for lookups to match.
			if (dict.TryGetValue(key.ToUpperInvariant(), out retVal))
				return retVal;
			return defaultValue;
		}

		public string GetValueFromCombinedPersistentInfo(string key, string defaultValue = null)
		{
			return GetDictionaryValueOrDefault(CombinedPersistentInfo, key, defaultValue);
		}

		protected void Initialize()
		{
			// The /rw/firmware copy is only tried when the /etc/device reader returns null; a
			// reader that returns an empty dictionary for a missing file never reaches it.
			PersistentInfo1 = GetPersistentInfoFromFile(Info1) ?? GetPersistentInfoFromFile(Info1Alt);
			PersistentInfo2 = GetPersistentInfoFromFile(Info2) ?? GetPersistentInfoFromFile(Info2Alt);
			PersistentInfo3 = GetPersistentInfoFromFile(Info3);

			var listOfDict = new List<Dictionary<string, string>> { PersistentInfo1, PersistentInfo2, PersistentInfo3 };

			// Later dictionaries win on duplicate keys: info3 overrides info2, which overrides
			// info1.
			CombinedPersistentInfo = MergeDictionaries(listOfDict);
		}

		private Dictionary<string, string> MergeDictionaries(List<Dictionary<string, string>> list)
		{
			var dict = new Dictionary<string, string>();
			foreach (Dictionary<string, string> info in list)
			{
				foreach (string key in info.Keys)
				{
					// Throws if any list entry is null, so every file reader must return a
					// dictionary.
					dict[key] = info[key];
				}
			}
			return dict;
		}
	}
}
