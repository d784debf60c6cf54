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
			: base(null, false, "License.")
		{
			// Only the unlicensed case counts as an error, and its message takes precedence over
			// an expiring product.
			IsError = unlicensed;
			if (unlicensed)
			{
				Message = "The streaming server is not licensed.";
			}
			else if (expiringProduct != null)
			{
				Message = $"The streaming server license expires in {expiringProduct.RemainingDays} day(s).";
			}
			else
			{
				Message = $"The streaming server uses a {licenseStatus.LicensingMode.ToString().ToLowerInvariant()} license.";
			}
			// Actions is guarded by the base class's actionsLock.
			lock (actionsLock)
			{
				Actions.Add(CreateLink("Dismiss", () => Dismiss()));
			}
		}
	}
}
