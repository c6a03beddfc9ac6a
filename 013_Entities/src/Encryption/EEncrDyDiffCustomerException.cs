using System;

namespace Entities.Encryption
{
	/// <summary>
	/// Exception thrown upon decrypt attempt when file is encrypted
	/// by a different customer
	/// </summary>
	[Serializable]
	public class EEncrDyDiffCustomerException : Exception
	{
		/// <summary>
		/// Encryptor.LoadFooter throws this when the tenant IDs differ.
		/// </summary>
		public EEncrDyDiffCustomerException(string message) : base(message) { }
	}
}
