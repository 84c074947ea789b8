/*
 * Static access point that forwards every property and both methods to one shared RegisterHelper,
 * created with its parameterless constructor.
 */
namespace SelnoRa.Framework
{
	public static class Register
	{
		public enum Diagnosis
		{
			Normal,
			Missing,
			Invalid,
			Mismatch,
			Expired
		}
		public static string Id
		{
			get { return _helper.Id; }
		}
		public static int AppCode
		{
			get { return _helper.AppCode; }
		}
		public static Diagnosis Status
		{
			get { return _helper.Status; }
		}
		public static string Error
		{
			get { return _helper.Error; }
		}
		public static string Name
		{
			get { return _helper.Name; }
		}
		public static string FirstName
		{
			get { return _helper.FirstName; }
		}
		public static string LastName
		{
			get { return _helper.LastName; }
		}
		public static string Email
		{
			get { return _helper.Email; }
		}
		public static string Computer
		{
			get { return _helper.Computer; }
		}
		public static bool IsDemo
		{
			get { return _helper.IsDemo; }
		}
		public static string Expiry
		{
			get { return _helper.Expiry; }
		}

		public static void InstallTrialLicense(int appCode, string firstName, string lastName, string expiry)
		{
			_helper.InstallTrialLicense(appCode, firstName, lastName, expiry);
		}

		public static void Invalidate(string error)
		{
			_helper.Invalidate(error);
		}

		/// <summary>
		/// Created when the class is first used; both methods act on the same instance that every
		/// getter reads, so any state they change is visible through all these properties.
		/// </summary>
		static RegisterHelper _helper = new RegisterHelper();
	}
}
