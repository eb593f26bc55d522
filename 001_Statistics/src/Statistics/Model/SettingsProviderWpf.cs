/*
 * Stores settings in the application's user settings store. When the stored version is -1,
 * GetSettings first tries to upgrade settings from a previous application version, and if that
 * finds nothing it writes defaults. It then stamps the version and saves, so later calls skip this
 * setup. Both methods copy field by field between the store and SettingsData.
 */
using System;
using System.IO;

namespace Statistics.Model
{
	class SettingsProviderWpf : ISettingsProvider
	{

		/// <summary>
		/// Written to the store after setup; any value other than -1 skips the setup on later
		/// reads.
		/// </summary>
		const int SettingsVersion = 1;

		public SettingsData GetSettings()
		{
			if (Statistics.Properties.Settings.Default.SettingsVersion == -1)
			{
				Statistics.Properties.Settings.Default.Upgrade();
				// A version still at -1 after Upgrade means no earlier settings were found, so
				// defaults for a local server with Windows authentication are written.
				if (Statistics.Properties.Settings.Default.SettingsVersion == -1)
				{
					var antServerDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"MELMETIX\ANTserver");
					Statistics.Properties.Settings.Default.WindowsAuth = true;
					Statistics.Properties.Settings.Default.UserName = string.Empty;
					Statistics.Properties.Settings.Default.ServerName = "localhost";
					Statistics.Properties.Settings.Default.NumberOfDays = 31;
					Statistics.Properties.Settings.Default.SettingsDir = Path.Combine(antServerDir, "Settings");
					Statistics.Properties.Settings.Default.VFSDir = Path.Combine(antServerDir, "VFS");
					Statistics.Properties.Settings.Default.UseSsl = false;
				}

				Statistics.Properties.Settings.Default.SettingsVersion = SettingsVersion;
				Statistics.Properties.Settings.Default.Save();
			}
			return new SettingsData
			{
				ServerName = Statistics.Properties.Settings.Default.ServerName,
				WindowsAuth = Statistics.Properties.Settings.Default.WindowsAuth,
				UserName = Statistics.Properties.Settings.Default.UserName,
				SettingsDir = Statistics.Properties.Settings.Default.SettingsDir,
				VFSDir = Statistics.Properties.Settings.Default.VFSDir,
				NumberOfDays = Statistics.Properties.Settings.Default.NumberOfDays,
				UseSsl= Statistics.Properties.Settings.Default.UseSsl
			};
		}

		/// <summary>
		/// Overwrites every stored field and saves right away.
		/// </summary>
		public void SaveSettings(SettingsData value)
		{
			Statistics.Properties.Settings.Default.WindowsAuth = value.WindowsAuth;
			Statistics.Properties.Settings.Default.UserName = value.UserName;
			Statistics.Properties.Settings.Default.ServerName = value.ServerName;
			Statistics.Properties.Settings.Default.NumberOfDays = value.NumberOfDays;
			Statistics.Properties.Settings.Default.SettingsDir = value.SettingsDir;
			Statistics.Properties.Settings.Default.VFSDir = value.VFSDir;
			Statistics.Properties.Settings.Default.UseSsl = value.UseSsl;
			Statistics.Properties.Settings.Default.Save();
		}
	}
}
