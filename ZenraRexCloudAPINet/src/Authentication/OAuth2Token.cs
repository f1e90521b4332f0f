/*
 * Holds an access token, refresh token and token type, read from token-endpoint JSON or built
 * directly, plus an absolute expiration time. Only the three opt-in fields and expires_in are
 * mapped to JSON, so CreationTime keeps its default for deserialized tokens. ToCode and FromCode
 * convert the token to and from a "|&|"-joined string for storage.
 */
using Newtonsoft.Json;
using System;
using System.Linq;

namespace ZenraRex.CloudAPINet.Authentication
{
	[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
	public class OAuth2Token
	{
		[JsonProperty]
		private String access_token;
		[JsonProperty]
		private String refresh_token;
		[JsonProperty]
		private String token_type;

		private DateTime creation_time;
		private DateTime expiration_time;

		public String AccessToken { get { return access_token; } }
		public String RefreshToken { get { return refresh_token; } }
		public String TokenType { get { return token_type; } }
		public DateTime CreationTime { get { return creation_time; } }

		/// <summary>
		/// Converts between seconds-from-now and an absolute time: 3600 read at 10:00 sets 11:00,
		/// and writing at 10:30 yields 1800.
		/// </summary>
		[JsonProperty(PropertyName="expires_in")]
		private long raw_expiration_time
		{
			get
			{
				return (expiration_time.Ticks - DateTime.Now.Ticks) / TimeSpan.TicksPerSecond;
			}
			set
			{
				expiration_time = DateTime.Now.AddSeconds(value);
			}
		}
		
		public DateTime ExpirationTime { get { return expiration_time; } }

		public bool Expired
		{
			get
			{
				return DateTime.Now > expiration_time;
			}
		}

		public OAuth2Token(String access_token, String refresh_token, String token_type, long expires_in) :
			this(access_token, refresh_token, token_type, DateTime.Now.AddSeconds(expires_in))
		{}

		public OAuth2Token(string access_token, string refresh_token, string token_type, DateTime expiration_date)
		{
			this.access_token = access_token;
			this.refresh_token = refresh_token;
			this.token_type = token_type;
			creation_time = DateTime.Now;
			expiration_time = expiration_date;
		}

		[JsonConstructor]
		private OAuth2Token()
		{
		}

		/// <summary>
		/// Expects type, file-time expiry, access token, refresh token; fewer than four parts or an
		/// unreadable expiry give null.
		/// </summary>
		public static OAuth2Token FromCode(String authenticationCode)
		{
			var auth_parts = authenticationCode.Split(new String[] { "|&|" }, 5, StringSplitOptions.None);
			if (auth_parts.Length < 4)
			{
				return null;
			}

			DateTime expiration;
			try
			{
				expiration = DateTime.FromFileTime(Convert.ToInt64(auth_parts[1]));
			}
			catch (Exception)
			{
				return null;
			}

			return new OAuth2Token(
				auth_parts[2],
				auth_parts[3],
				auth_parts[0],
				expiration);
		}

		public String ToCode()
		{
			return String.Join("|&|", token_type, expiration_time.ToFileTime(), access_token, refresh_token);
		}
	}
}
