using MELMETIX.Delphi.Types;

namespace MELMETIX.Delphi.Types
{
    /// <summary>
    /// Client details sent to the analytics server at login.
    /// </summary>
    public class TClientLoginInfoData
    {
        public TClientLoginInfoData()
        {
            string s1, s2;
            // DeviceId and IP are set through the two locals, so all four strings start out empty,
            // never null.
            UserName = Browser = s1 = s2 = string.Empty;
            DeviceId = s1;
            IP = s2;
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
