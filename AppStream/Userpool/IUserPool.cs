/*
 * Seams for keeping a user-pool session alive: token refresh and cookie setup, an awaitable delay,
 * and a timer that raises Elapsed at a settable interval. GetRefreshTimeMs yields a millisecond
 * value as a double, the same type as the timer's Interval.
 */
using AppStream.Api;
using AppStream.Model;
using System;
using System.Threading.Tasks;

namespace AppStream.Userpool
{
    internal interface IUserPoolTokenService
    {
        Task<string> RefreshTokenAsync(UserPoolInfo userPoolInfo, string region);
        double GetRefreshTimeMs(string idToken);
        string GetEncryptedIdToken(PhotonPortalApiClient apiClient, string idToken);
        void SetCookie(string domain, string encryptedIdToken);
    }

    internal interface IUserPoolSessionDelay
    {
        Task DelayAsync(TimeSpan delay);
    }

    internal interface IUserPoolSessionTimer
    {
        event EventHandler Elapsed;

        bool Enabled { get; }

        double Interval { get; set; }

        void Start();

        void Stop();
    }
}
