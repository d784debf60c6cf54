/*
 * Checks that LoginControlHelper.TranslateLogonMessageErrorCode turns each listed logon error code
 * string into the text of the resource named beside it in its row.
 */
using AppStream.Components.Helper;
using AppStream.Properties;
using Xunit;

namespace Program.Tests.AppStream.Screens
{
    public class LoginControlHelperTests
    {
        [Theory]
        [InlineData("1793", nameof(Resources.LoginErrorCode_AccountExpired))]
        [InlineData("1330", nameof(Resources.LoginErrorCode_PasswordExpired))]
        [InlineData("1331", nameof(Resources.LoginErrorCode_AccountDisabled))]
        [InlineData("1328", nameof(Resources.LoginErrorCode_TimeRestriction))]
        [InlineData("1329", nameof(Resources.LoginErrorCode_ComputerNotAllowed))]
        [InlineData("1326", nameof(Resources.LoginErrorCode_BadCredentials))]
        [InlineData("1909", nameof(Resources.LoginErrorCode_Unknown))]
        public void TranslateLogonMessageErrorCode_GivesTheEmbeddedTextOfTheCode(string errorCode, string resourceName)
        {
            var expected = Resources.ResourceManager.GetString(resourceName);

            // The expected text must be non-blank, or a missing resource could pass as two
            // matching nulls. Reading it through the same resource manager keeps the test in step
            // with resource edits.
            Assert.False(string.IsNullOrWhiteSpace(expected));
            Assert.Equal(expected, LoginControlHelper.TranslateLogonMessageErrorCode(errorCode));
        }
    }
}
