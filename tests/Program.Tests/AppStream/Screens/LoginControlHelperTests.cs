using AppStream.Components.Helper;
using AppStream.Properties;
using Xunit;

namespace Program.Tests.AppStream.Screens
{
    public class LoginControlHelperTests
    {
        [Theory]
        [InlineData("1793", nameof(Resources.LoginErrorCode_AccountExpired))]
        [InlineData("2305", nameof(Resources.LoginErrorCode_AccountExpired))]
        [InlineData("1330", nameof(Resources.LoginErrorCode_PasswordExpired))]
        [InlineData("2309", nameof(Resources.LoginErrorCode_PasswordExpired))]
        [InlineData("1331", nameof(Resources.LoginErrorCode_AccountDisabled))]
        [InlineData("2310", nameof(Resources.LoginErrorCode_AccountDisabled))]
        [InlineData("1328", nameof(Resources.LoginErrorCode_TimeRestriction))]
        [InlineData("2311", nameof(Resources.LoginErrorCode_TimeRestriction))]
        [InlineData("1329", nameof(Resources.LoginErrorCode_ComputerNotAllowed))]
        [InlineData("2312", nameof(Resources.LoginErrorCode_ComputerNotAllowed))]
        [InlineData("1326", nameof(Resources.LoginErrorCode_BadCredentials))]
        [InlineData("2313", nameof(Resources.LoginErrorCode_BadCredentials))]
        [InlineData("1909", nameof(Resources.LoginErrorCode_Unknown))]
        [InlineData(null, nameof(Resources.LoginErrorCode_Unknown))]
        public void TranslateLogonMessageErrorCode_GivesTheEmbeddedTextOfTheCode(string errorCode, string resourceName)
        {
            var expected = Resources.ResourceManager.GetString(resourceName);

            Assert.False(string.IsNullOrWhiteSpace(expected));
            Assert.Equal(expected, LoginControlHelper.TranslateLogonMessageErrorCode(errorCode));
        }
    }
}
