using DcvWpf;

namespace ViewerApp
{
	/// <summary>
	/// Tells the user about the streaming server's license: unlicensed products,
	/// a license about to expire, or an offline license.
	/// </summary>
	public class LicenseStateNotification : ErrorNotification
	{
		public bool IsError { get; }

		public LicenseStateNotification(LicenseStatus licenseStatus, bool unlicensed, LicenseStatus.Product expiringProduct)
			: base(GetMessage(licenseStatus, unlicensed, expiringProduct), true, "License.")
		{
			IsError = unlicensed;
		}

		private static string GetMessage(LicenseStatus licenseStatus, bool unlicensed, LicenseStatus.Product expiringProduct)
		{
			if (unlicensed)
			{
				return "The streaming server is not licensed.";
			}
			if (expiringProduct != null)
			{
				return $"The streaming server license expires in {expiringProduct.RemainingDays} day(s).";
			}
			return $"The streaming server uses a {licenseStatus.LicensingMode.ToString().ToLowerInvariant()} license.";
		}
	}
}
