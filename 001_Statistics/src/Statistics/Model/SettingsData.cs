/*
 * Holds server connection, folder and reporting-period settings as plain public fields.
 */
namespace Statistics.Model
{
	public class SettingsData
	{
		public int NumberOfDays;
		public string ServerName;
		public string SettingsDir;
		public string UserName;
		public string VFSDir;
		public bool WindowsAuth;
		public bool UseSsl;
	}
}
