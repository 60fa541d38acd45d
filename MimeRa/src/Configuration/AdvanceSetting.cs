/*
 * Copies user-chosen options from a SettingInfo into the application's configuration settings
 * through Util, and reports the free space on the drive the application runs from. Save writes the
 * optional parts only when they are present, but writes the two license flags on every call with a
 * non-null SettingInfo. Both methods rethrow any exception to the caller unchanged.
 */
using MimeRa.Model;
using MimeRa.Systems.Utils;
using System;
using System.IO;

namespace MimeRa.Configuration
{
    public class AdvanceSetting
    {
        public static void Save(SettingInfo settingInfo)
        {
            try
            {
                if (settingInfo != null)
                {
                    if (!string.IsNullOrEmpty(settingInfo.AdvanceSetting))
                    {
                        // Tokens are upper-cased but not trimmed, so "dc,panther" sets DC and
                        // PANTHER to true, while "dc, panther" sets " PANTHER" with its leading
                        // space.
                        string[] advanceSettings = settingInfo.AdvanceSetting.Split(',');
                        foreach (var setting in advanceSettings)
                        {
                            Util.SetBoolConfigSetting(setting.ToUpper(), true);
                        }
                    }

                    // Only null is skipped here, so an empty CollectionType still writes an empty
                    // COLLECTION_TYPE and the message "Collection Type: ".
                    if (settingInfo.CollectionType != null)
                    {
                        Util.SetStringConfigSetting("COLLECTION_TYPE", settingInfo.CollectionType);
                        Util.SetStringConfigSetting("COLLECTION_TYPE_MSG", string.Format("Collection Type: {0}",settingInfo.CollectionType));
                    }

                    if (!string.IsNullOrEmpty(settingInfo.ProblemDescription))
                    {
                        Util.SetStringConfigSetting("ProblemDescription", settingInfo.ProblemDescription);

                    }
                    if (!string.IsNullOrEmpty(settingInfo.ProblemDateTimes))
                    {
                        Util.SetStringConfigSetting("ProblemDateTimes", settingInfo.ProblemDateTimes);
                    }
                    if (!string.IsNullOrEmpty(settingInfo.UserNotes))
                    {
                        Util.SetStringConfigSetting("UserNotes", settingInfo.UserNotes);
                    }

                    // Unlike the text fields, these two are passed on every call, including when
                    // they are false.
                    Util.SetBoolConfigSetting("LicenseChecked", settingInfo.LicenseChecked);
                    Util.SetBoolConfigSetting("LicenseChinaChecked", settingInfo.LicenseChinaChecked);
                }
            }
            catch (Exception)
            {

                throw;
            }

        }
        public static long GetDriveFreeSpace()
        {
            try
            {
                // For a base directory such as C:\app\ the root is C:\; an empty root makes the
                // DriveInfo constructor throw ArgumentException, which reaches the caller.
                string pathRoot = Path.GetPathRoot(AppContext.BaseDirectory) ?? string.Empty;
               DriveInfo driveInfo = new DriveInfo(pathRoot);
                return driveInfo.AvailableFreeSpace;
            }
            catch (Exception)
            {

                throw;
            }

        }
    }
}
