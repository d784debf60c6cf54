// Messages exchanged with the streaming instance over the "photon" data channel (Thrift JSON protocol).
namespace netstd Photon.DataChannel.Messages

enum ClientMessageType {
  LaunchApp = 1,
  SetStorageOAuthCredentials = 2,
  SetS3DriveInformation = 3,
  LogonReq = 4,
  GetUserLogonCertificateResp = 5,
  SmartCardLogonReq = 6,
  SwitchUserReq = 7,
  SetRegionalSettings = 8,
  GetSupportedRegionalSettings = 9
}

enum ServerMessageType {
  LaunchAppResp = 1,
  SetStorageOAuthCredentialsResp = 2,
  SetS3DriveInformationResp = 3,
  LogonResp = 4,
  SwitchUserResp = 5,
  SetRegionalSettings = 6,
  GetSupportedRegionalSettings = 7,
  Notification = 8,
  RequestDisplayLogonForm = 9,
  LogonResult = 10,
  AddApplications = 11,
  RemoveApplications = 12,
  ClearApplications = 13,
  NotifyUserProfileLoadStatus = 14,
  NotifyAppsDeploymentStatus = 15,
  NotifyLifecycleHookStatus = 16,
  NotifyAppBlockStatus = 17,
  GetUserLogonCertificates = 18
}

enum StorageType {
  GOOGLE_DRIVE = 1,
  ONEDRIVE = 2
}

enum CertificateAuthFallback {
  NONE = 0,
  ACCOUNT = 1,
  ACCOUNT_WITH_CAC_CHECK = 2
}

enum UserProfileLoadStatus {
  Success = 1,
  Pending = 2,
  Timeout = 3,
  Failure = 4
}

enum LifecycleHookStatus {
  Success = 1,
  Pending = 2,
  Timeout = 3,
  Failure = 4
}

enum AppBlockStatus {
  AppBlockPreparing = 1,
  AppBlockConnecting = 2,
  AppBlockFailure = 3,
  AppBlockTimedOut = 4
}

struct LogonError {
  1: optional string ErrorCode
}

struct RegionalSettings {
  1: optional string Timezone
  2: optional string Locale
  3: optional string InputMethod
}

struct LaunchAppRequest {
  1: optional string AppId
  2: optional string LaunchParams
}

struct SetStorageOAuthCredentialsRequest {
  1: optional StorageType Type
  2: optional string AccessToken
  3: optional i64 ExpirationTimestamp
}

struct SetS3DriveInformationRequest {
  1: optional string Bucket
  2: optional string Prefix
  3: optional string AccessKeyId
  4: optional string SecretAccessKey
  5: optional string SessionToken
  6: optional i64 ExpirationTimestamp
}

struct LogonRequest {
  1: optional string Username
  2: optional string Password
}

struct GetUserLogonCertificateResponse {
  1: optional string RequestId
  2: optional bool Success
  3: optional string UserCert
  4: optional string PrivateKey
  5: optional string Username
}

struct SmartCardLogonRequest {
  1: optional string Username
  2: optional string Pin
  3: optional string SmartCardReaderName
  4: optional string SmartCardName
  5: optional string ContainerName
  6: optional string CspName
}

struct SwitchUserRequest {
}

struct SetRegionalSettingsRequest {
  1: required RegionalSettings RegionalSettings
}

struct GetSupportedRegionalSettingsRequest {
}

struct ClientMessage {
  1: optional ClientMessageType MessageType
  2: optional string RequestId
  3: optional LaunchAppRequest LaunchAppReq
  4: optional SetStorageOAuthCredentialsRequest SetStorageOAuthCredentialsReq
  5: optional SetS3DriveInformationRequest SetS3DriveInformationReq
  6: optional LogonRequest LogonReq
  7: optional GetUserLogonCertificateResponse GetUserLogonCertificateResponse
  8: optional SmartCardLogonRequest SmartCardLogonRequest
  9: optional SwitchUserRequest SwitchUserReq
  10: optional SetRegionalSettingsRequest SetRegionalSettingsRequest
  11: optional GetSupportedRegionalSettingsRequest GetSupportedRegionalSettingsRequest
}

struct LaunchAppMessage {
  1: optional string RequestId
}

struct SetStorageOAuthCredentialsMessage {
  1: optional string RequestId
}

struct SetS3DriveInformationMessage {
  1: optional string RequestId
}

struct LogonMessage {
  1: optional string RequestId
  2: optional bool Success
  3: optional LogonError Error
}

struct SwitchUserMessage {
  1: optional string RequestId
}

struct SetRegionalSettingsMessage {
  1: optional string RequestId
  2: optional bool Success
  3: optional string ErrorMessage
  4: optional RegionalSettings EffectiveRegionalSettings
}

struct GetSupportedRegionalSettingsMessage {
  1: optional string RequestId
  2: optional bool Success
  3: optional string ErrorMessage
  4: optional map<string, string> TimeZones
  5: optional map<string, string> Locales
  6: optional map<string, string> InputMethods
}

struct NotificationMessage {
  1: optional string Message
}

struct RequestDisplayLogonFormMessage {
  1: optional list<string> DefaultLocalUsers
  2: optional bool PasswordLogonEnabled
  3: optional bool SmartCardLogonEnabled
}

struct LogonResultMessage {
  1: optional bool Success
  2: optional LogonError Error
  3: optional CertificateAuthFallback CertificateAuthFallback
}

struct ApplicationInfo {
  1: optional string Id
  2: optional string Name
  3: optional string Icon
}

struct AddApplicationsMessage {
  1: optional list<ApplicationInfo> Applications
}

struct RemoveApplicationsMessage {
  1: optional list<string> Ids
}

struct ClearApplicationsMessage {
}

struct NotifyUserProfileLoadStatusMessage {
  1: optional UserProfileLoadStatus UserProfileLoadStatus
}

struct NotifyAppsDeploymentStatusMessage {
}

struct NotifyLifecycleHookStatusMessage {
  1: optional LifecycleHookStatus HookStatus
}

struct AppBlockError {
  1: optional string ErrorMessage
}

struct AppBlockDeploymentDetail {
  1: optional string AppBlockName
  2: optional AppBlockStatus Status
  3: optional AppBlockError Error
}

struct NotifyAppBlockStatusMessage {
  1: optional list<AppBlockDeploymentDetail> AppBlockDeploymentDetails
}

struct GetUserLogonCertificateMessage {
  1: optional string RequestId
}

struct ServerMessage {
  1: optional ServerMessageType MessageType
  2: optional LaunchAppMessage LaunchAppMessage
  3: optional SetStorageOAuthCredentialsMessage SetStorageOAuthCredentialsMessage
  4: optional SetS3DriveInformationMessage SetS3DriveInformationMessage
  5: optional LogonMessage LogonMessage
  6: optional SwitchUserMessage SwitchUserMessage
  7: optional SetRegionalSettingsMessage SetRegionalSettingsMessage
  8: optional GetSupportedRegionalSettingsMessage GetSupportedRegionalSettingsMessage
  9: optional NotificationMessage NotificationMessage
  10: optional RequestDisplayLogonFormMessage RequestDisplayLogonFormMessage
  11: optional LogonResultMessage LogonResultMessage
  12: optional AddApplicationsMessage AddApplicationsMessage
  13: optional RemoveApplicationsMessage RemoveApplicationsMessage
  14: optional ClearApplicationsMessage ClearApplicationsMessage
  15: optional NotifyUserProfileLoadStatusMessage NotifyUserProfileLoadStatusMessage
  16: optional NotifyAppsDeploymentStatusMessage NotifyAppsDeploymentStatusMessage
  17: optional NotifyLifecycleHookStatusMessage NotifyLifecycleHookStatusMessage
  18: optional NotifyAppBlockStatusMessage NotifyAppBlockStatusMessage
  19: optional GetUserLogonCertificateMessage GetUserLogonCertificateMessage
}
