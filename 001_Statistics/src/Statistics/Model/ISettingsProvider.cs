/*
 * Contract for loading and saving a SettingsData object as one unit.
 */
namespace Statistics.Model
{
    public interface ISettingsProvider
    {
        SettingsData GetSettings();
        void SaveSettings(SettingsData value);
    }
}
