#nullable disable
namespace MimeRa.Model
{
    public class SettingInfo
    {
        public string AdvanceSetting { get; set; }
        public string CollectionType { get; set; }
        public bool LicenseChecked { get; set; }
        public bool LicenseChinaChecked { get; set; }

        /// <summary>
        ///  Comments for cleck user
        /// </summary>
        public string UserNotes { get; set; }
        /// <summary>
        ///  Problem description from user
        /// </summary>
        public string ProblemDescription { get; set; }
        /// <summary>
        ///  Problem datetimes from user
        /// </summary>
        public string ProblemDateTimes { get; set; }
    }
}
