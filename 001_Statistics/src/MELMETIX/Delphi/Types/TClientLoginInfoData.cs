/*
 * Holds client login details that Reader fills by property name; properties absent from the stream
 * keep the constructor's defaults.
 */
namespace MELMETIX.Delphi.Types
{
    public class TClientLoginInfoData
    {
        public TClientLoginInfoData()
        {
            // All four strings start out empty, never null.
            UserName = Browser = DeviceId = IP = string.Empty;
            // LanguageId is the only string here with a non-empty default.
            LanguageId = "w1";
        }

        public TFeatureAppID Application { get; set; }
        public string UserName { get; set; }
        public string LanguageId { get; set; }
        public TMelmetixVersionInformation Version { get; set; }
        public string Browser { get; set; }
        public bool PDK { get; set; }
        public string DeviceId { get; set; }
        public string IP { get; set; }
    }
}
