// Stand-in for the vendor's licence and subscription web service (the SOAP proxy
// ZalveNor.com.zalvenor.www.Service). No such server is reachable here, so every request is
// refused: the FTP subscription cannot be activated and no commercial licence is granted.
using System;

namespace ZalveNor.com.zalvenor.www
{
	public class Service
	{
		public bool FtpCanActivate(string subscriptionId)
		{
			return false;
		}

		/// <summary>
		/// null means the licence was refused.
		/// </summary>
		public byte[] GetCommLicense(string licenseId)
		{
			return null;
		}

		public byte[] FtpActivate(string subscriptionId, byte[] key)
		{
			throw new Exception("The ZalveNor service refused the FTP activation request");
		}

		public byte[] FtpGetExpiration(string subscriptionId, byte[] key)
		{
			throw new Exception("The ZalveNor service refused the FTP expiration request");
		}
	}
}
