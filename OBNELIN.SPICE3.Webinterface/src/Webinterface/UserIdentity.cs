namespace OBNELIN.SPICE3.Webinterface
{
	using System.Collections.Generic;
	using Nancy.Security;

	/// <summary>
	/// A simple user identity
	/// </summary>
	public class UserIdentity : IUserIdentity
	{
		/// <summary>
		/// Gets the name of the user
		/// </summary>
		public string UserName { get; set;}

		/// <summary>
		/// Gets a list of claims for the user
		/// </summary>
		public IEnumerable<string> Claims { get; set;}
	}
}
