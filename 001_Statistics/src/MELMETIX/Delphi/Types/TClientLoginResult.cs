/*
 * Holds login result data, plus a subclass with error fields; Reader sets each property the stream
 * names and leaves the rest as constructed.
 */
namespace MELMETIX.Delphi.Types
{
    public class TClientLoginResultData
    {
        public TClientLoginResultData()
        {
            // LicenseLevel and ServerId are not set here, so they stay null unless the stream
            // supplies them.
            UserName = LicenseLevelCaption = string.Empty;
        }

        public TMelmetixVersionInformation ServerVersion { get; set; }
        public TRightsData Rights { get; set; }
        public string UserName { get; set; }
        public string LicenseLevelCaption { get; set; }
        public string LicenseLevel { get; set; }
        public bool AnonymousUsageStatistics { get; set; }
        public string ServerId { get; set; }
        public bool DisableSmiley { get; set; }
    }

    public class TClientLoginResultMaintenanceData : TClientLoginResultData
    {
        public TClientLoginResultMaintenanceData()
        {
            // The base constructor runs first, so the inherited strings are empty too; ErrorCode
            // starts at 0.
            ErrorParams = ErrorDescription = string.Empty;
        }

        public int ErrorCode { get; set; }
        public string ErrorParams { get; set; }
        public string ErrorDescription { get; set; }
    }
}
