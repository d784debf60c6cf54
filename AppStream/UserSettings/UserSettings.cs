/*
 * Answers feature-permission questions by looking up action names in a list of settings. Image
 * builders get true for every action.
 */
using AppStream.Model;
using System.Collections.Generic;

namespace AppStream.UserSettings {
  public class UserSettings : IUserSettings {

    private List<Model.UserSetting> _userSettings;
    private bool _isImageBuilder;
    private bool _isAppBlockBuilder;
    public UserSettings(List<Model.UserSetting> userSettings, bool isImageBuilder, bool isAppBlockBuilder) {
      this._userSettings = userSettings;
      this._isImageBuilder = isImageBuilder;
      this._isAppBlockBuilder = isAppBlockBuilder;
    }

    public bool IsFileUploadAllowed() {
      return this.IsUserSettingsEnabled("FILE_UPLOAD");
    }

    public bool IsFileDownloadAllowed() {
      return this.IsUserSettingsEnabled("FILE_DOWNLOAD");
    }
    public bool IsPrintingAllowed() {
      return this.IsUserSettingsEnabled("PRINTING_TO_LOCAL_DEVICE");
    }
    public bool IsClipboardCopyFromLocalAllowed() {
      return this.IsUserSettingsEnabled("CLIPBOARD_COPY_FROM_LOCAL_DEVICE");
    }
    public bool IsClipbpardCopyToLocalAllowed() {
      return this.IsUserSettingsEnabled("CLIPBOARD_COPY_TO_LOCAL_DEVICE");
    }
    public bool IsTimezoneRedirectionEnabled()
    {
      return this.IsUserSettingsEnabled("AUTO_TIME_ZONE_REDIRECTION");
    }

    /// <summary>
    /// The first setting whose Action matches exactly (case-sensitive) decides, and later
    /// duplicates are ignored. For example, [FILE_UPLOAD=DISABLED, FILE_UPLOAD=ENABLED] gives
    /// false. A null or empty list, an unmatched action, or any permission other than the exact
    /// string "ENABLED" also gives false.
    /// </summary>
    private bool IsUserSettingsEnabled(string userSettingsAction) {
      if (this._isImageBuilder) return true;
      if (this._userSettings != null && this._userSettings.Count > 0) {
        foreach (var setting in this._userSettings) {
          if (setting.Action == userSettingsAction) {
            if (setting.Permission == "ENABLED") {
              return true;
            }
            return false;
          }
        }
      }
      return false;
    }
  }
}
