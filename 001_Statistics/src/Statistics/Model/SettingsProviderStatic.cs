/*
 * Supplies fixed defaults and never stores changes: Windows authentication against localhost, 31
 * days, and Settings and VFS folders under common application data.
 */
using System;
using System.IO;

namespace Statistics.Model
{
	class SettingsProviderStatic : ISettingsProvider
	{
		public SettingsData GetSettings()
		{
			var antServerDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"MELMETIX\ANTserver");
			return new SettingsData
			{
				WindowsAuth= true,
				ServerName= "localhost",
				NumberOfDays = 31,
				SettingsDir= Path.Combine(antServerDir, "Settings"),
				VFSDir= Path.Combine(antServerDir, "VFS"),
			};
		}

		/// <summary>
		/// Ignores the value.
		/// </summary>
		public void SaveSettings(SettingsData value)
		{
		}
	}
}
