namespace Windows.Win32.Foundation;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
public enum WIN32_ERROR : uint
{
    /// <summary>
    /// NO_ERROR and ERROR_SUCCESS share 0, so a switch can list only one of them.
    /// </summary>
    NO_ERROR = 0U,

    ERROR_SUCCESS = 0U,

    ERROR_ACCESS_DENIED = 5U,

    ERROR_GEN_FAILURE = 31U,

    ERROR_NOT_SUPPORTED = 50U,

    ERROR_INVALID_PARAMETER = 87U,

    ERROR_INSUFFICIENT_BUFFER = 122U,
}
