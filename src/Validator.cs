/*
 * Gives read-only access to the values of a RegisterHelper built from a given file. Unlike the
 * static Register, each instance owns its own helper, and it exposes more members, including
 * RawAppCode, the address fields, IsPermanent and ExpiryDate.
 */
using System;

namespace SelnoRa.Framework
{
	public class Validator
	{
		/// <summary>
		/// Set once in the constructor; every property reads from it.
		/// </summary>
		private RegisterHelper _helper;

		/// <summary>
		/// file goes unchanged to the RegisterHelper constructor, and nothing else here uses it.
		/// </summary>
		public Validator(string file)
		{
			_helper = new RegisterHelper(file);
		}
		public string Id
		{
			get { return _helper.Id; }
		}
		/// <summary>
		/// Both RawAppCode and AppCode come straight from the helper and are kept as separate
		/// values.
		/// </summary>
		public int RawAppCode
		{
			get { return _helper.RawAppCode; }
		}
		public int AppCode
		{
			get { return _helper.AppCode; }
		}
		public Register.Diagnosis Status
		{
			get { return _helper.Status; }
		}
		public string Error
		{
			get { return _helper.Error; }
		}
		public string Name
		{
			get { return _helper.Name; }
		}
		public string FirstName
		{
			get { return _helper.FirstName; }
		}
		public string LastName
		{
			get { return _helper.LastName; }
		}
		public string Street
		{
			get { return _helper.Street; }
		}
		public string City
		{
			get { return _helper.City; }
		}
		public string Zip
		{
			get { return _helper.Zip; }
		}
		public string Country
		{
			get { return _helper.Country; }
		}
		public string Email
		{
			get { return _helper.Email; }
		}
		public string Computer
		{
			get { return _helper.Computer; }
		}
		public bool IsDemo
		{
			get { return _helper.IsDemo; }
		}
		public string Expiry
		{
			get { return _helper.Expiry; }
		}
		public bool IsPermanent
		{
			get { return _helper.IsPermanent; }
		}
		public DateTime ExpiryDate
		{
			get { return _helper.ExpiryDate; }
		}
	}
}
