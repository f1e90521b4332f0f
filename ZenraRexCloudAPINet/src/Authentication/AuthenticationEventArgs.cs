/*
 * Carries no data and serves only as the argument type for authentication-update events.
 */
using System;

namespace ZenraRex.CloudAPINet.Authentication
{
	public class AuthenticationEventArgs : EventArgs
	{
		public AuthenticationEventArgs()
		{
		}
	}
}
