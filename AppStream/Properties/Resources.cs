namespace AppStream.Properties
{
    using System;

        /// <summary>
        /// These attributes mark the class as tool-generated, and DebuggerNonUserCode lets the
        /// debugger step over these getters when Just My Code is enabled.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class Resources
    {
        /// <summary>
        /// This field is null until ResourceManager is first read. After that it holds the single
        /// manager that every string property goes through.
        /// </summary>
        private static global::System.Resources.ResourceManager resourceMan;

        /// <summary>
        /// This field stays null unless Culture is assigned. Passing a null culture to GetString
        /// makes the manager use the calling thread's current UI culture.
        /// </summary>
        private static global::System.Globalization.CultureInfo resourceCulture;

        /// <summary>
        /// The internal constructor keeps code outside the assembly from creating instances. Every
        /// lookup member is static, so no instance is ever needed.
        /// </summary>
        internal Resources()
        {
        }

        /// <summary>
        /// EditorBrowsable Advanced can hide this member from code completion, depending on editor
        /// settings, but it stays fully usable.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                // The manager is created lazily: the first read builds it and later reads reuse
                // the cached one. No lock is taken around this check.
                if (object.ReferenceEquals(resourceMan, null))
                {
                    // The base name must match the embedded resource name exactly. If no matching
                    // neutral resources can be found, GetString throws
                    // MissingManifestResourceException rather than returning null.
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("AppStream.Properties.Resources", typeof(Resources).Assembly);
                    // The manager is built in a local and then published to the shared field in
                    // one assignment.
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        /// <summary>
        /// Setting this overrides the UI culture for every later lookup in the process, on all
        /// threads, because it writes a static field rather than thread state.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture
        {
            get
            {
                // A null result means no override is set and lookups follow each calling thread's
                // CurrentUICulture.
                return resourceCulture;
            }
            set
            {
                // Example: after a French culture is assigned, every getter tries the French
                // resources first, then the parent and neutral sets, before returning null for a
                // missing key.
                resourceCulture = value;
            }
        }

        /// <summary>
        /// Reading any property first forces ResourceManager to build the manager, so the first
        /// string read pays the resource-loading cost.
        /// </summary>
        public static string AboutAppStreamControlAwsCustomerAgreementText
        {
            get
            {
                // GetString returns null when the key exists in no culture in the fallback chain.
                // It throws InvalidOperationException if the entry stored under the key is not a
                // string.
                return ResourceManager.GetString("AboutAppStreamControlAwsCustomerAgreementText", resourceCulture);
            }
        }

        /// <summary>
        /// The key literal has to match the resource entry exactly, because ResourceManager
        /// compares keys case-sensitively unless IgnoreCase is set, and nothing here sets it.
        /// </summary>
        public static string AboutAppStreamControlAwsPrivacyNoticeText
        {
            get
            {
                return ResourceManager.GetString("AboutAppStreamControlAwsPrivacyNoticeText", resourceCulture);
            }
        }

        /// <summary>
        /// Each getter runs a new lookup. Changing Culture between two reads of the same property
        /// can therefore return two different translations.
        /// </summary>
        public static string AboutAppStreamControlAwsServiceTermsText
        {
            get
            {
                return ResourceManager.GetString("AboutAppStreamControlAwsServiceTermsText", resourceCulture);
            }
        }

        public static string AboutAppStreamControlChromeCreditsText
        {
            get
            {
                return ResourceManager.GetString("AboutAppStreamControlChromeCreditsText", resourceCulture);
            }
        }

        /// <summary>
        /// LicenseText1 to LicenseText3 are three separate keys, each looked up on its own, so a
        /// missing entry yields null for that piece only.
        /// </summary>
        public static string AboutAppStreamControlLicenseText1
        {
            get
            {
                return ResourceManager.GetString("AboutAppStreamControlLicenseText1", resourceCulture);
            }
        }

        public static string AboutAppStreamControlLicenseText2
        {
            get
            {
                return ResourceManager.GetString("AboutAppStreamControlLicenseText2", resourceCulture);
            }
        }

        /// <summary>
        /// Renaming this property alone would not break the lookup, because the key is the string
        /// literal below. Editing that literal without renaming the resource entry would.
        /// </summary>
        public static string AboutAppStreamControlLicenseText3
        {
            get
            {
                return ResourceManager.GetString("AboutAppStreamControlLicenseText3", resourceCulture);
            }
        }

        /// <summary>
        /// Like most getters, this one returns the stored text unchanged, with no formatting
        /// applied.
        /// </summary>
        public static string AboutAppStreamControlThirdPartyNoticesText
        {
            get
            {
                return ResourceManager.GetString("AboutAppStreamControlThirdPartyNoticesText", resourceCulture);
            }
        }

        public static string AboutAppStreamControlVersionText
        {
            get
            {
                return ResourceManager.GetString("AboutAppStreamControlVersionText", resourceCulture);
            }
        }

        public static string AboutAppStreamLinkText
        {
            get
            {
                return ResourceManager.GetString("AboutAppStreamLinkText", resourceCulture);
            }
        }

        /// <summary>
        /// Window and dialog titles are fetched the same way as body texts, so the Culture override
        /// localizes them together.
        /// </summary>
        public static string AboutWindowTitle
        {
            get
            {
                return ResourceManager.GetString("AboutWindowTitle", resourceCulture);
            }
        }

        /// <summary>
        /// The result may be null if the entry is missing, so a caller that sets it directly as
        /// display text shows nothing instead of failing.
        /// </summary>
        public static string ActiveDirectoryPasswordHintText
        {
            get
            {
                return ResourceManager.GetString("ActiveDirectoryPasswordHintText", resourceCulture);
            }
        }

        public static string AddressManagerButton
        {
            get
            {
                return ResourceManager.GetString("AddressManagerButton", resourceCulture);
            }
        }

        /// <summary>
        /// Both progress bar texts are independent keys, so localizing one does not affect the
        /// other.
        /// </summary>
        public static string AppLauncherNetworkErrorReconnectProgressBarText
        {
            get
            {
                return ResourceManager.GetString("AppLauncherNetworkErrorReconnectProgressBarText", resourceCulture);
            }
        }

        public static string AppLauncherProgressBarStartText
        {
            get
            {
                return ResourceManager.GetString("AppLauncherProgressBarStartText", resourceCulture);
            }
        }

        public static string AppStreamWelcomeWindowTitle
        {
            get
            {
                return ResourceManager.GetString("AppStreamWelcomeWindowTitle", resourceCulture);
            }
        }

        /// <summary>
        /// The full-failure and partial-failure messages are read from separate keys, and neither
        /// getter falls back to the other.
        /// </summary>
        public static string AutoShareFailureMessage
        {
            get
            {
                return ResourceManager.GetString("AutoShareFailureMessage", resourceCulture);
            }
        }

        public static string AutoSharePartialFailureMessage
        {
            get
            {
                return ResourceManager.GetString("AutoSharePartialFailureMessage", resourceCulture);
            }
        }

        public static string BrowserLoadingMessage
        {
            get
            {
                return ResourceManager.GetString("BrowserLoadingMessage", resourceCulture);
            }
        }

        /// <summary>
        /// The ButtonText group holds one key per button label. Each is resolved through the same
        /// culture chain, so a partially translated set mixes translated and neutral labels.
        /// </summary>
        public static string ButtonTextCancel
        {
            get
            {
                return ResourceManager.GetString("ButtonTextCancel", resourceCulture);
            }
        }

        public static string ButtonTextConfirm
        {
            get
            {
                return ResourceManager.GetString("ButtonTextConfirm", resourceCulture);
            }
        }

        public static string ButtonTextNo
        {
            get
            {
                return ResourceManager.GetString("ButtonTextNo", resourceCulture);
            }
        }

        public static string ButtonTextOk
        {
            get
            {
                return ResourceManager.GetString("ButtonTextOk", resourceCulture);
            }
        }

        /// <summary>
        /// As with the other button labels, a missing translation falls back to the neutral entry
        /// rather than to another button's text.
        /// </summary>
        public static string ButtonTextYes
        {
            get
            {
                return ResourceManager.GetString("ButtonTextYes", resourceCulture);
            }
        }

        /// <summary>
        /// The general and smart card certificate picker texts use distinct keys, so changing one
        /// pair leaves the other pair untouched.
        /// </summary>
        public static string CertPickerDialogDescription
        {
            get
            {
                return ResourceManager.GetString("CertPickerDialogDescription", resourceCulture);
            }
        }

        public static string CertPickerDialogTitle
        {
            get
            {
                return ResourceManager.GetString("CertPickerDialogTitle", resourceCulture);
            }
        }

        /// <summary>
        /// The label and tooltip are separate entries, and each can be absent independently of the
        /// other.
        /// </summary>
        public static string ClientIdLabel
        {
            get
            {
                return ResourceManager.GetString("ClientIdLabel", resourceCulture);
            }
        }

        public static string ClientIdTooltipText
        {
            get
            {
                return ResourceManager.GetString("ClientIdTooltipText", resourceCulture);
            }
        }

        public static string ClientOptionsLinkText
        {
            get
            {
                return ResourceManager.GetString("ClientOptionsLinkText", resourceCulture);
            }
        }

        public static string ClientOptionsTitle
        {
            get
            {
                return ResourceManager.GetString("ClientOptionsTitle", resourceCulture);
            }
        }

        /// <summary>
        /// A value read once and kept by a caller does not follow later Culture changes. Only a
        /// fresh read of the property does.
        /// </summary>
        public static string ConnectButton
        {
            get
            {
                return ResourceManager.GetString("ConnectButton", resourceCulture);
            }
        }

        /// <summary>
        /// The three ConnectionErrorDialog texts and its title are each looked up on every read,
        /// with no shared cache between them.
        /// </summary>
        public static string ConnectionErrorDialogHomeButtonText
        {
            get
            {
                return ResourceManager.GetString("ConnectionErrorDialogHomeButtonText", resourceCulture);
            }
        }

        public static string ConnectionErrorDialogRetryButtonText
        {
            get
            {
                return ResourceManager.GetString("ConnectionErrorDialogRetryButtonText", resourceCulture);
            }
        }

        public static string ConnectionErrorDialogText
        {
            get
            {
                return ResourceManager.GetString("ConnectionErrorDialogText", resourceCulture);
            }
        }

        public static string ConnectionErrorDialogTitle
        {
            get
            {
                return ResourceManager.GetString("ConnectionErrorDialogTitle", resourceCulture);
            }
        }

        public static string ConnectionSettingsButton
        {
            get
            {
                return ResourceManager.GetString("ConnectionSettingsButton", resourceCulture);
            }
        }

        public static string ConnectionSpinnerMessage
        {
            get
            {
                return ResourceManager.GetString("ConnectionSpinnerMessage", resourceCulture);
            }
        }

        /// <summary>
        /// The numbered prompt texts are separate resources. A caller that joins them must handle
        /// either being null.
        /// </summary>
        public static string ConnectPromptText1
        {
            get
            {
                return ResourceManager.GetString("ConnectPromptText1", resourceCulture);
            }
        }

        public static string ConnectPromptText2
        {
            get
            {
                return ResourceManager.GetString("ConnectPromptText2", resourceCulture);
            }
        }

        /// <summary>
        /// Unlike every other property, this getter formats the stored text: the resource is used
        /// as a composite format string whose {0} slot receives the current year.
        /// </summary>
        public static string CopyrightText
        {
            get
            {
                // The raw format is looked up with the same culture rules as the other properties.
                // If the key is missing, this is null and string.Format then throws
                // ArgumentNullException.
                string resourceFormat = ResourceManager.GetString("CopyrightText", resourceCulture);

                // DateTime.Now reads the local clock, so the year follows the machine's time zone.
                // Year is an int, so a four-digit year becomes a four-character string.
                string currentYear = DateTime.Now.Year.ToString();
                // string.Format without a provider uses the current culture. A format with a
                // placeholder beyond {0}, such as {1}, throws FormatException because only one
                // argument is supplied, while a format with no placeholder comes back unchanged.
                return string.Format(resourceFormat, currentYear);
            }
        }

        public static string CrashDumpUploadText
        {
            get
            {
                return ResourceManager.GetString("CrashDumpUploadText", resourceCulture);
            }
        }

        /// <summary>
        /// The default and per-provider empty-folder messages are distinct keys. Nothing here picks
        /// between them, so any choice happens in the caller.
        /// </summary>
        public static string DefaultEmptyFolderMessage
        {
            get
            {
                return ResourceManager.GetString("DefaultEmptyFolderMessage", resourceCulture);
            }
        }

        public static string DefaultProfileUserLoginText
        {
            get
            {
                return ResourceManager.GetString("DefaultProfileUserLoginText", resourceCulture);
            }
        }

        public static string DefaultProfileUserLoginUserName
        {
            get
            {
                return ResourceManager.GetString("DefaultProfileUserLoginUserName", resourceCulture);
            }
        }

        public static string DesktopViewIconDisplayName
        {
            get
            {
                return ResourceManager.GetString("DesktopViewIconDisplayName", resourceCulture);
            }
        }

        /// <summary>
        /// The DiagnosticConfirmationControl texts and the DiagnosticLogsConfirmation texts are
        /// separate groups of keys and can be translated independently.
        /// </summary>
        public static string DiagnosticConfirmationControlCheckBoxText
        {
            get
            {
                return ResourceManager.GetString("DiagnosticConfirmationControlCheckBoxText", resourceCulture);
            }
        }

        public static string DiagnosticConfirmationControlLabel
        {
            get
            {
                return ResourceManager.GetString("DiagnosticConfirmationControlLabel", resourceCulture);
            }
        }

        public static string DiagnosticConfirmationControlTitle
        {
            get
            {
                return ResourceManager.GetString("DiagnosticConfirmationControlTitle", resourceCulture);
            }
        }

        public static string DiagnosticLogsConfirmationText
        {
            get
            {
                return ResourceManager.GetString("DiagnosticLogsConfirmationText", resourceCulture);
            }
        }

        public static string DiagnosticLogsConfirmationTitle
        {
            get
            {
                return ResourceManager.GetString("DiagnosticLogsConfirmationTitle", resourceCulture);
            }
        }

        public static string DisconnectingSpinnerMessage
        {
            get
            {
                return ResourceManager.GetString("DisconnectingSpinnerMessage", resourceCulture);
            }
        }

        /// <summary>
        /// This entry is looked up independently of DefaultEmptyFolderMessage, so a missing entry
        /// gives null rather than the default text.
        /// </summary>
        public static string EmptyGoogleDriveFolderMessage
        {
            get
            {
                return ResourceManager.GetString("EmptyGoogleDriveFolderMessage", resourceCulture);
            }
        }

        public static string EmptyOneDriveFolderMessage
        {
            get
            {
                return ResourceManager.GetString("EmptyOneDriveFolderMessage", resourceCulture);
            }
        }

        /// <summary>
        /// Caption, text and title for the end-session confirmation are three independent lookups
        /// that share only the culture override.
        /// </summary>
        public static string EndSessionConfirmationCaption
        {
            get
            {
                return ResourceManager.GetString("EndSessionConfirmationCaption", resourceCulture);
            }
        }

        public static string EndSessionConfirmationText
        {
            get
            {
                return ResourceManager.GetString("EndSessionConfirmationText", resourceCulture);
            }
        }

        public static string EndSessionConfirmationTitle
        {
            get
            {
                return ResourceManager.GetString("EndSessionConfirmationTitle", resourceCulture);
            }
        }

        public static string ErrorCaption
        {
            get
            {
                return ResourceManager.GetString("ErrorCaption", resourceCulture);
            }
        }

        public static string FileUploadAndDownloadDisabledFolderMessage
        {
            get
            {
                return ResourceManager.GetString("FileUploadAndDownloadDisabledFolderMessage", resourceCulture);
            }
        }

        /// <summary>
        /// The stored text is returned raw, and any placeholders it contains are not filled here.
        /// </summary>
        public static string FleetLoginTextTemplate
        {
            get
            {
                return ResourceManager.GetString("FleetLoginTextTemplate", resourceCulture);
            }
        }

        public static string HelpLinkText
        {
            get
            {
                return ResourceManager.GetString("HelpLinkText", resourceCulture);
            }
        }

        /// <summary>
        /// The countdown, soon and warning texts are separate resources, and this getter does no
        /// formatting of its own.
        /// </summary>
        public static string IdleDisconnectCountdownMessage
        {
            get
            {
                return ResourceManager.GetString("IdleDisconnectCountdownMessage", resourceCulture);
            }
        }

        public static string IdleDisconnectSoonMessage
        {
            get
            {
                return ResourceManager.GetString("IdleDisconnectSoonMessage", resourceCulture);
            }
        }

        public static string IdleDisconnectWarningText
        {
            get
            {
                return ResourceManager.GetString("IdleDisconnectWarningText", resourceCulture);
            }
        }

        public static string IdleTimeoutExpiredMessage
        {
            get
            {
                return ResourceManager.GetString("IdleTimeoutExpiredMessage", resourceCulture);
            }
        }

        /// <summary>
        /// The ImageBuilder texts each use their own key, and every one follows the same
        /// null-on-missing rule.
        /// </summary>
        public static string ImageBuilderDomainJoinSmartCardPromptText
        {
            get
            {
                return ResourceManager.GetString("ImageBuilderDomainJoinSmartCardPromptText", resourceCulture);
            }
        }

        public static string ImageBuilderLoginAdministratorText
        {
            get
            {
                return ResourceManager.GetString("ImageBuilderLoginAdministratorText", resourceCulture);
            }
        }

        public static string ImageBuilderLoginAdministratorUserName
        {
            get
            {
                return ResourceManager.GetString("ImageBuilderLoginAdministratorUserName", resourceCulture);
            }
        }

        /// <summary>
        /// Each header has a separate key from its accompanying Text entry, so the two can differ
        /// in translation status.
        /// </summary>
        public static string ImageBuilderLoginDirectoryUserHeader
        {
            get
            {
                return ResourceManager.GetString("ImageBuilderLoginDirectoryUserHeader", resourceCulture);
            }
        }

        public static string ImageBuilderLoginDirectoryUserHeaderText
        {
            get
            {
                return ResourceManager.GetString("ImageBuilderLoginDirectoryUserHeaderText", resourceCulture);
            }
        }

        public static string ImageBuilderLoginLocalUserHeader
        {
            get
            {
                return ResourceManager.GetString("ImageBuilderLoginLocalUserHeader", resourceCulture);
            }
        }

        public static string ImageBuilderLoginLocalUserHeaderText
        {
            get
            {
                return ResourceManager.GetString("ImageBuilderLoginLocalUserHeaderText", resourceCulture);
            }
        }

        public static string ImageBuilderLoginOtherUserHeader
        {
            get
            {
                return ResourceManager.GetString("ImageBuilderLoginOtherUserHeader", resourceCulture);
            }
        }

        public static string ImageBuilderLoginOtherUserHeaderText
        {
            get
            {
                return ResourceManager.GetString("ImageBuilderLoginOtherUserHeaderText", resourceCulture);
            }
        }

        public static string ImageBuilderLoginTestUserName
        {
            get
            {
                return ResourceManager.GetString("ImageBuilderLoginTestUserName", resourceCulture);
            }
        }

        public static string ImageBuilderLoginTestUserText
        {
            get
            {
                return ResourceManager.GetString("ImageBuilderLoginTestUserText", resourceCulture);
            }
        }

        /// <summary>
        /// Both jump list texts are read through the same shared manager as the in-window strings.
        /// </summary>
        public static string JumpListDisconnectText
        {
            get
            {
                return ResourceManager.GetString("JumpListDisconnectText", resourceCulture);
            }
        }

        public static string JumpListQuitAppText
        {
            get
            {
                return ResourceManager.GetString("JumpListQuitAppText", resourceCulture);
            }
        }

        public static string LoginButtonText
        {
            get
            {
                return ResourceManager.GetString("LoginButtonText", resourceCulture);
            }
        }

        /// <summary>
        /// The login error texts use one key per error, with the error name after an underscore.
        /// That key must be spelled exactly, since lookups are case-sensitive.
        /// </summary>
        public static string LoginErrorCode_AccountDisabled
        {
            get
            {
                return ResourceManager.GetString("LoginErrorCode_AccountDisabled", resourceCulture);
            }
        }

        public static string LoginErrorCode_AccountExpired
        {
            get
            {
                return ResourceManager.GetString("LoginErrorCode_AccountExpired", resourceCulture);
            }
        }

        public static string LoginErrorCode_BadCredentials
        {
            get
            {
                return ResourceManager.GetString("LoginErrorCode_BadCredentials", resourceCulture);
            }
        }

        public static string LoginErrorCode_ComputerNotAllowed
        {
            get
            {
                return ResourceManager.GetString("LoginErrorCode_ComputerNotAllowed", resourceCulture);
            }
        }

        public static string LoginErrorCode_PasswordExpired
        {
            get
            {
                return ResourceManager.GetString("LoginErrorCode_PasswordExpired", resourceCulture);
            }
        }

        public static string LoginErrorCode_TimeRestriction
        {
            get
            {
                return ResourceManager.GetString("LoginErrorCode_TimeRestriction", resourceCulture);
            }
        }

        /// <summary>
        /// The Unknown entry is a separate key. A missing specific error text does not fall back to
        /// it here; any such fallback is up to the caller.
        /// </summary>
        public static string LoginErrorCode_Unknown
        {
            get
            {
                return ResourceManager.GetString("LoginErrorCode_Unknown", resourceCulture);
            }
        }

        /// <summary>
        /// The stored text is handed back unformatted, so any placeholders are left for the caller
        /// to fill.
        /// </summary>
        public static string LoginSpinnerTextTemplate
        {
            get
            {
                return ResourceManager.GetString("LoginSpinnerTextTemplate", resourceCulture);
            }
        }

        /// <summary>
        /// The menu labels are fetched one key per item, each resolved on every read.
        /// </summary>
        public static string MenuAdminCommands
        {
            get
            {
                return ResourceManager.GetString("MenuAdminCommands", resourceCulture);
            }
        }

        public static string MenuCtrlAltDel
        {
            get
            {
                return ResourceManager.GetString("MenuCtrlAltDel", resourceCulture);
            }
        }

        public static string MenuDisconnect
        {
            get
            {
                return ResourceManager.GetString("MenuDisconnect", resourceCulture);
            }
        }

        public static string MenuSendFeedback
        {
            get
            {
                return ResourceManager.GetString("MenuSendFeedback", resourceCulture);
            }
        }

        public static string MenuSwitchUser
        {
            get
            {
                return ResourceManager.GetString("MenuSwitchUser", resourceCulture);
            }
        }

        /// <summary>
        /// The error and reconnecting messages for a network interruption are separate keys that
        /// are resolved independently.
        /// </summary>
        public static string NetworkInterruptionErrorMessage
        {
            get
            {
                return ResourceManager.GetString("NetworkInterruptionErrorMessage", resourceCulture);
            }
        }

        public static string NetworkInterruptionReconnectingMessage
        {
            get
            {
                return ResourceManager.GetString("NetworkInterruptionReconnectingMessage", resourceCulture);
            }
        }

        /// <summary>
        /// The installed-already and out-of-date texts come from different keys, so choosing
        /// between them happens outside this class.
        /// </summary>
        public static string OptionalComponentsControlInstalledAlreadyText
        {
            get
            {
                return ResourceManager.GetString("OptionalComponentsControlInstalledAlreadyText", resourceCulture);
            }
        }

        public static string OptionalComponentsControlLabelText
        {
            get
            {
                return ResourceManager.GetString("OptionalComponentsControlLabelText", resourceCulture);
            }
        }

        public static string OptionalComponentsControlTitle
        {
            get
            {
                return ResourceManager.GetString("OptionalComponentsControlTitle", resourceCulture);
            }
        }

        /// <summary>
        /// The checkbox text and its subtext are two entries. A caller showing both gets two
        /// independent lookups.
        /// </summary>
        public static string OptionalComponentsControlUsbDriverCheckBoxSubtext
        {
            get
            {
                return ResourceManager.GetString("OptionalComponentsControlUsbDriverCheckBoxSubtext", resourceCulture);
            }
        }

        public static string OptionalComponentsControlUsbDriverCheckBoxText
        {
            get
            {
                return ResourceManager.GetString("OptionalComponentsControlUsbDriverCheckBoxText", resourceCulture);
            }
        }

        public static string OptionalComponentsControlVersionOutDatedText
        {
            get
            {
                return ResourceManager.GetString("OptionalComponentsControlVersionOutDatedText", resourceCulture);
            }
        }

        /// <summary>
        /// The password-only, smart-card-only and combined prompt texts are distinct keys, so
        /// nothing here chooses among them.
        /// </summary>
        public static string PasswordAndSmartCardPromptText
        {
            get
            {
                return ResourceManager.GetString("PasswordAndSmartCardPromptText", resourceCulture);
            }
        }

        public static string PasswordLabelText
        {
            get
            {
                return ResourceManager.GetString("PasswordLabelText", resourceCulture);
            }
        }

        public static string PasswordLoginButtonText
        {
            get
            {
                return ResourceManager.GetString("PasswordLoginButtonText", resourceCulture);
            }
        }

        public static string PasswordOnlyPromptText
        {
            get
            {
                return ResourceManager.GetString("PasswordOnlyPromptText", resourceCulture);
            }
        }

        public static string ReconnectButtonText
        {
            get
            {
                return ResourceManager.GetString("ReconnectButtonText", resourceCulture);
            }
        }

        /// <summary>
        /// The dialog text and its title are looked up separately, so either may be null without
        /// the other.
        /// </summary>
        public static string ReconnectionErrorDialogText
        {
            get
            {
                return ResourceManager.GetString("ReconnectionErrorDialogText", resourceCulture);
            }
        }

        public static string ReconnectionErrorDialogTitle
        {
            get
            {
                return ResourceManager.GetString("ReconnectionErrorDialogTitle", resourceCulture);
            }
        }

        public static string ReconnectSpinnerText
        {
            get
            {
                return ResourceManager.GetString("ReconnectSpinnerText", resourceCulture);
            }
        }

        /// <summary>
        /// Each ReserveInstance message maps to its own key. A missing translation falls back to
        /// the neutral entry for that key only.
        /// </summary>
        public static string ReserveInstanceBadRequestErrorMessage
        {
            get
            {
                return ResourceManager.GetString("ReserveInstanceBadRequestErrorMessage", resourceCulture);
            }
        }

        public static string ReserveInstanceCleanupInProgressErrorMessage
        {
            get
            {
                return ResourceManager.GetString("ReserveInstanceCleanupInProgressErrorMessage", resourceCulture);
            }
        }

        public static string ReserveInstanceConcurrentRequestsErrorMessage
        {
            get
            {
                return ResourceManager.GetString("ReserveInstanceConcurrentRequestsErrorMessage", resourceCulture);
            }
        }

        public static string ReserveInstanceErrorTitleMessage
        {
            get
            {
                return ResourceManager.GetString("ReserveInstanceErrorTitleMessage", resourceCulture);
            }
        }

        public static string ReserveInstanceInternalServerErrorMessage
        {
            get
            {
                return ResourceManager.GetString("ReserveInstanceInternalServerErrorMessage", resourceCulture);
            }
        }

        public static string ReserveInstanceNetworkErrorMessage
        {
            get
            {
                return ResourceManager.GetString("ReserveInstanceNetworkErrorMessage", resourceCulture);
            }
        }

        public static string ReserveInstanceNotFoundErrorMessage
        {
            get
            {
                return ResourceManager.GetString("ReserveInstanceNotFoundErrorMessage", resourceCulture);
            }
        }

        /// <summary>
        /// The two OnDemand messages are also plain lookups, and neither is formatted before it is
        /// returned.
        /// </summary>
        public static string ReserveInstanceOnDemandExtendedReservationTimeMessage
        {
            get
            {
                return ResourceManager.GetString("ReserveInstanceOnDemandExtendedReservationTimeMessage", resourceCulture);
            }
        }

        public static string ReserveInstanceOnDemandPollingFailureMessage
        {
            get
            {
                return ResourceManager.GetString("ReserveInstanceOnDemandPollingFailureMessage", resourceCulture);
            }
        }

        public static string ReserveInstanceSessionExpiredErrorMessage
        {
            get
            {
                return ResourceManager.GetString("ReserveInstanceSessionExpiredErrorMessage", resourceCulture);
            }
        }

        public static string ReserveInstanceTooManyRequestsErrorMessage
        {
            get
            {
                return ResourceManager.GetString("ReserveInstanceTooManyRequestsErrorMessage", resourceCulture);
            }
        }

        public static string ReserveInstanceUnavailableErrorMessage
        {
            get
            {
                return ResourceManager.GetString("ReserveInstanceUnavailableErrorMessage", resourceCulture);
            }
        }

        public static string ResizingSpinnerText
        {
            get
            {
                return ResourceManager.GetString("ResizingSpinnerText", resourceCulture);
            }
        }

        /// <summary>
        /// The Seamless texts each have their own key, and the getters neither format nor check the
        /// result.
        /// </summary>
        public static string SeamlessCheckboxText
        {
            get
            {
                return ResourceManager.GetString("SeamlessCheckboxText", resourceCulture);
            }
        }

        public static string SeamlessLayoutUnsupportedErrorMessage
        {
            get
            {
                return ResourceManager.GetString("SeamlessLayoutUnsupportedErrorMessage", resourceCulture);
            }
        }

        public static string SeamlessModeBusyErrorMessage
        {
            get
            {
                return ResourceManager.GetString("SeamlessModeBusyErrorMessage", resourceCulture);
            }
        }

        public static string SeamlessModeUnknownErrorMessage
        {
            get
            {
                return ResourceManager.GetString("SeamlessModeUnknownErrorMessage", resourceCulture);
            }
        }

        public static string SeamlessModeUnsupportedErrorMessage
        {
            get
            {
                return ResourceManager.GetString("SeamlessModeUnsupportedErrorMessage", resourceCulture);
            }
        }

        /// <summary>
        /// The title and text for this notice are paired only by name. Each is a separate lookup.
        /// </summary>
        public static string SeamlessRelativeMouseNotSupportedText
        {
            get
            {
                return ResourceManager.GetString("SeamlessRelativeMouseNotSupportedText", resourceCulture);
            }
        }

        public static string SeamlessRelativeMouseNotSupportedTitle
        {
            get
            {
                return ResourceManager.GetString("SeamlessRelativeMouseNotSupportedTitle", resourceCulture);
            }
        }

        public static string SeamlessStreamingUnavailableMessage
        {
            get
            {
                return ResourceManager.GetString("SeamlessStreamingUnavailableMessage", resourceCulture);
            }
        }

        public static string SeamlessUnsupportedText
        {
            get
            {
                return ResourceManager.GetString("SeamlessUnsupportedText", resourceCulture);
            }
        }

        /// <summary>
        /// The caption, link text and body text are three separate entries under the same culture
        /// rules.
        /// </summary>
        public static string SendDiagnosticLogsCaption
        {
            get
            {
                return ResourceManager.GetString("SendDiagnosticLogsCaption", resourceCulture);
            }
        }

        public static string SendDiagnosticLogsLinkText
        {
            get
            {
                return ResourceManager.GetString("SendDiagnosticLogsLinkText", resourceCulture);
            }
        }

        public static string SendDiagnosticLogsText
        {
            get
            {
                return ResourceManager.GetString("SendDiagnosticLogsText", resourceCulture);
            }
        }

        public static string SendFeedbackLinkText
        {
            get
            {
                return ResourceManager.GetString("SendFeedbackLinkText", resourceCulture);
            }
        }

        /// <summary>
        /// The session alert, notification and warning titles are distinct keys rather than one
        /// shared title.
        /// </summary>
        public static string SessionAlertTitle
        {
            get
            {
                return ResourceManager.GetString("SessionAlertTitle", resourceCulture);
            }
        }

        public static string SessionAuthTimeoutText
        {
            get
            {
                return ResourceManager.GetString("SessionAuthTimeoutText", resourceCulture);
            }
        }

        public static string SessionExpiredText
        {
            get
            {
                return ResourceManager.GetString("SessionExpiredText", resourceCulture);
            }
        }

        /// <summary>
        /// The stored text is returned as is, with no formatting done here.
        /// </summary>
        public static string SessionExpiryWarningText
        {
            get
            {
                return ResourceManager.GetString("SessionExpiryWarningText", resourceCulture);
            }
        }

        public static string SessionNotificationTitleText
        {
            get
            {
                return ResourceManager.GetString("SessionNotificationTitleText", resourceCulture);
            }
        }

        public static string SessionWarningDialogTitle
        {
            get
            {
                return ResourceManager.GetString("SessionWarningDialogTitle", resourceCulture);
            }
        }

        /// <summary>
        /// The smart card picker strings each use their own key, separate from the general
        /// CertPicker entries.
        /// </summary>
        public static string SmartCardCertChangeButtonText
        {
            get
            {
                return ResourceManager.GetString("SmartCardCertChangeButtonText", resourceCulture);
            }
        }

        public static string SmartCardCertPickerDialogDescription
        {
            get
            {
                return ResourceManager.GetString("SmartCardCertPickerDialogDescription", resourceCulture);
            }
        }

        public static string SmartCardCertPickerDialogTitle
        {
            get
            {
                return ResourceManager.GetString("SmartCardCertPickerDialogTitle", resourceCulture);
            }
        }

        public static string SmartCardCertSelectButtonText
        {
            get
            {
                return ResourceManager.GetString("SmartCardCertSelectButtonText", resourceCulture);
            }
        }

        public static string SmartCardHintText
        {
            get
            {
                return ResourceManager.GetString("SmartCardHintText", resourceCulture);
            }
        }

        public static string SmartCardLoginButtonText
        {
            get
            {
                return ResourceManager.GetString("SmartCardLoginButtonText", resourceCulture);
            }
        }

        public static string SmartCardOnlyPromptText
        {
            get
            {
                return ResourceManager.GetString("SmartCardOnlyPromptText", resourceCulture);
            }
        }

        public static string SmartCardPinLabelText
        {
            get
            {
                return ResourceManager.GetString("SmartCardPinLabelText", resourceCulture);
            }
        }

        /// <summary>
        /// This generic error text is an ordinary lookup and returns null if the entry is missing.
        /// </summary>
        public static string SomethingWentWrongErrorDialogText
        {
            get
            {
                return ResourceManager.GetString("SomethingWentWrongErrorDialogText", resourceCulture);
            }
        }

        /// <summary>
        /// Each toolbar label and tooltip has its own key, so the enter and exit fullscreen
        /// tooltips are translated separately.
        /// </summary>
        public static string ToolbarEndSession
        {
            get
            {
                return ResourceManager.GetString("ToolbarEndSession", resourceCulture);
            }
        }

        public static string ToolbarLogOut
        {
            get
            {
                return ResourceManager.GetString("ToolbarLogOut", resourceCulture);
            }
        }

        public static string ToolbarTooltipEnterFullscreen
        {
            get
            {
                return ResourceManager.GetString("ToolbarTooltipEnterFullscreen", resourceCulture);
            }
        }

        public static string ToolbarTooltipExitFullscreen
        {
            get
            {
                return ResourceManager.GetString("ToolbarTooltipExitFullscreen", resourceCulture);
            }
        }

        public static string ToolbarTooltipMyFiles
        {
            get
            {
                return ResourceManager.GetString("ToolbarTooltipMyFiles", resourceCulture);
            }
        }

        public static string ToolbarTooltipProfiles
        {
            get
            {
                return ResourceManager.GetString("ToolbarTooltipProfiles", resourceCulture);
            }
        }

        /// <summary>
        /// The message and title for this notice are read independently, and either can come back
        /// null.
        /// </summary>
        public static string UnsupportedDcvVersionMessage
        {
            get
            {
                return ResourceManager.GetString("UnsupportedDcvVersionMessage", resourceCulture);
            }
        }

        public static string UnsupportedDcvVersionTitle
        {
            get
            {
                return ResourceManager.GetString("UnsupportedDcvVersionTitle", resourceCulture);
            }
        }

        public static string UrlInputHelpTooltipText
        {
            get
            {
                return ResourceManager.GetString("UrlInputHelpTooltipText", resourceCulture);
            }
        }

        /// <summary>
        /// The USB driver install and update texts use separate title and failure keys, with none
        /// shared between the two flows.
        /// </summary>
        public static string UsbDriverSetupInstallFailureMessage
        {
            get
            {
                return ResourceManager.GetString("UsbDriverSetupInstallFailureMessage", resourceCulture);
            }
        }

        public static string UsbDriverSetupInstallTitle
        {
            get
            {
                return ResourceManager.GetString("UsbDriverSetupInstallTitle", resourceCulture);
            }
        }

        public static string UsbDriverSetupUpdateFailureMessage
        {
            get
            {
                return ResourceManager.GetString("UsbDriverSetupUpdateFailureMessage", resourceCulture);
            }
        }

        public static string UsbDriverSetupUpdateTitle
        {
            get
            {
                return ResourceManager.GetString("UsbDriverSetupUpdateTitle", resourceCulture);
            }
        }

        /// <summary>
        /// This confirmation text is an independent entry and does no formatting.
        /// </summary>
        public static string UsbDriverUpdateConfirmationText
        {
            get
            {
                return ResourceManager.GetString("UsbDriverUpdateConfirmationText", resourceCulture);
            }
        }

        /// <summary>
        /// The last pair follows the same pattern: a fresh culture-aware lookup on each read,
        /// returning null if the entry is absent.
        /// </summary>
        public static string UserpoolRefreshFailedText
        {
            get
            {
                return ResourceManager.GetString("UserpoolRefreshFailedText", resourceCulture);
            }
        }

        public static string UserpoolRefreshFailedTitle
        {
            get
            {
                return ResourceManager.GetString("UserpoolRefreshFailedTitle", resourceCulture);
            }
        }
    }
}
