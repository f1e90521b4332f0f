/*
 * Runs the OAuth2 authorization-code flow inside a dialog with an embedded browser. The
 * constructor builds the full authorize URL. Showing the form loads that URL, and each finished
 * page resizes the dialog to fit. When the browser reaches the redirect address, the handler reads
 * the code or error from the query, POSTs the code to the token endpoint, keeps the raw response
 * in TokenText and closes with OK; otherwise the dialog closes as Cancel. getToken parses
 * TokenText afterwards, and RefreshToken reuses the stored endpoint and client settings to replace
 * TokenText without showing the form.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows;
using System.Windows.Forms;

namespace ZenraRex.CloudAPINet.Authentication
{
	public class OAuth2Form : Form
	{
		private System.ComponentModel.IContainer components = null;
		private WebBrowser browser;
		
		/// <summary>
		/// Endpoint and client settings kept for the token requests made after the redirect and by
		/// RefreshToken.
		/// </summary>
		private String TokenUrl { get; set; }
		private String AuthorizeUrl { get; set; }
		private String RedirectUrl { get; set; }
		private String ClientId { get; set; }
		private String ClientSecret { get; set; }

		/// <summary>
		/// Oauth2Uri is the page loaded when the form is shown; RedirectUri is matched against each
		/// navigated URL to detect the end of the flow.
		/// </summary>
		private Uri Oauth2Uri { get; set; }
		private Uri RedirectUri { get; set; }

		/// <summary>
		/// ErrorCode is an empty string rather than null when the redirect simply lacked a code.
		/// </summary>
		public String ErrorCode {
			get;
			protected set;
		}
		public String ErrorDescription {
			get;
			protected set;
		}

		/// <summary>
		/// Raw response body of the last successful token request, null until one succeeds.
		/// </summary>
		private String TokenText {
			get;
			set;
		}

		public OAuth2Form(String authorize_url, String token_url, String client_id, String client_secret, String redirect_url, params KeyValuePair<String, String>[] other)
		{
			AuthorizeUrl = authorize_url;
			TokenUrl = token_url;
			RedirectUrl = redirect_url;
			ClientId = client_id;
			ClientSecret = client_secret;

			var complete_auth_url = new UriBuilder(authorize_url);
			List<String> query = new List<string>();
			query.Add("client_id=" + Uri.EscapeUriString(client_id));
			query.Add("response_type=code");
			query.Add("redirect_uri=" + Uri.EscapeUriString(redirect_url));
			for (uint i = 0; i < other.Length; i++)
			{
				query.Add(Uri.EscapeUriString(other[i].Key) + "=" + Uri.EscapeUriString(other[i].Value));
			}
			// Assigning Query replaces any query string already present in authorize_url.
			complete_auth_url.Query = String.Join("&", query);

			Oauth2Uri = complete_auth_url.Uri;
			RedirectUri = new Uri(redirect_url);

			// Must precede the handler wiring below, because browser is only created here.
			InitializeComponent();

			this.Shown += OAuth2Form_Shown;
			this.FormClosing += OAuth2Form_FormClosing;
			browser.Navigated += browser_Navigated;
			browser.DocumentCompleted += browser_DocumentCompleted;
		}

		/// <summary>
		/// Meant for use once TokenText is set; JSON nulls are skipped, so those fields keep their
		/// defaults.
		/// </summary>
		public T getToken<T>()
			where T : OAuth2Token
		{
			var settings = new JsonSerializerSettings();
			settings.NullValueHandling = NullValueHandling.Ignore;
			return JsonConvert.DeserializeObject<T>(TokenText, settings);
		}

		private void OAuth2Form_Shown(object sender, EventArgs e)
		{
			browser.Url = Oauth2Uri;
		}

		private void OAuth2Form_FormClosing(object sender, FormClosingEventArgs e)
		{
			// Any close not already marked OK, including the user closing the window, reports
			// Cancel.
			if (DialogResult != DialogResult.OK)
			{
				DialogResult = DialogResult.Cancel;
			}
		}

		/// <summary>
		/// Border size is Height minus ClientRectangle.Height; e.g. a page 600 tall, 39 of border
		/// and a 17 scrollbar give 656, capped at the virtual screen height.
		/// </summary>
		private void browser_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
		{
			this.Text = browser.DocumentTitle + " - " + browser.Url.GetLeftPart(UriPartial.Path);
			int fixHeight = this.Height - this.ClientRectangle.Height;
			int fixWidth = this.Width - this.ClientRectangle.Width;

			int height = browser.Document.Body.ScrollRectangle.Height + fixHeight + SystemInformation.HorizontalScrollBarHeight;
			int width = browser.Document.Body.ScrollRectangle.Width + fixWidth + SystemInformation.VerticalScrollBarWidth;

			this.Height = height > SystemInformation.VirtualScreen.Height ? SystemInformation.VirtualScreen.Height : height;
			this.Width = width > SystemInformation.VirtualScreen.Width ? SystemInformation.VirtualScreen.Width : width;
			CenterToParent();
		}

		private void browser_Navigated(object sender, WebBrowserNavigatedEventArgs e)
		{
			String error = "";
			String error_description = "";
			// Only scheme, host and path are compared, so port and query of the redirect are
			// ignored.
			if (e.Url.Scheme == RedirectUri.Scheme && e.Url.Host == RedirectUri.Host && e.Url.AbsolutePath == RedirectUri.AbsolutePath)
			{
				// A redirect with no query just closes, and FormClosing then turns the result into
				// Cancel.
				if (!String.IsNullOrEmpty(e.Url.Query))
				{
					// Substring(1) drops the leading '?'.
					var query = e.Url.Query.Substring(1);
					var query_pairs = query.Split('&');
					String code = null;
					for (int i = 0; i < query_pairs.Length; i++)
					{
						// Values are used as they appear in the URL, and a repeated key keeps its
						// last value.
						var param = query_pairs[i].Split('=');
						switch (param[0])
						{
							case "code":
								code = param[1];
								break;

							case "error":
								error = param[1];
								break;

							case "error_description":
								error_description = param[1];
								break;
						}
					}
					
					// An error, or a missing code, ends the flow as Cancel without contacting the
					// token endpoint.
					if (!String.IsNullOrEmpty(error) || String.IsNullOrEmpty(code))
					{
						ErrorCode = error;
						ErrorDescription = Uri.UnescapeDataString(error_description);
						DialogResult = System.Windows.Forms.DialogResult.Cancel;
					}
					else
					{
						var tokenRequestUri = new UriBuilder(TokenUrl);
						String[] query_lines =
						{
							"client_id=" + ClientId,
							"client_secret=" + ClientSecret,
							"redirect_uri=" + Uri.EscapeUriString(RedirectUrl),
							"code=" + code,
							"grant_type=authorization_code"
						};

						UTF8Encoding encoding = new UTF8Encoding();
						var data = encoding.GetBytes(String.Join("&", query_lines));

						var request = WebRequest.Create(tokenRequestUri.Uri);
						request.ContentType = "application/x-www-form-urlencoded";
						request.Method = "POST";
						request.ContentLength = data.Length;

						WebResponse response;
						try
						{
							Stream requestStream = request.GetRequestStream();
							requestStream.Write(data, 0, data.Length);
							requestStream.Close();
							response = request.GetResponse();
						}
						catch (WebException webEx)
						{
							if (webEx.Response != null)
							{
								var err = new StreamReader(webEx.Response.GetResponseStream()).ReadToEnd();
								webEx.Response.Close();
								throw new Exception(err, webEx);
							}
							else
							{
								throw new Exception("WebException", webEx);
							}
						}
						String resultString = new StreamReader(response.GetResponseStream()).ReadToEnd();
						response.Close();

						// Stored unparsed; getToken turns it into a token object.
						TokenText = resultString;

						DialogResult = System.Windows.Forms.DialogResult.OK;
					}
				}

				// Reached on every navigation that matches the redirect, whichever branch ran.
				Close();
			}
		}

		/// <summary>
		/// Needs only the constructor's settings, not a shown form; a failed request throws and
		/// leaves TokenText unchanged, and info logs the start and end.
		/// </summary>
		internal void RefreshToken(OAuth2Token AuthenticationToken, Interop.TransactionInfo info)
		{
			info.Log(Interop.LogLevel.Debug, "Refreshing...");
			var tokenRequestUri = new UriBuilder(TokenUrl);
			string[] query_lines = {
							"client_id=" + ClientId,
							"client_secret=" + ClientSecret,
							"redirect_uri=" + Uri.EscapeUriString(RedirectUrl),
							"grant_type=refresh_token",
							"refresh_token=" + Uri.EscapeDataString(AuthenticationToken.RefreshToken)
						};

			UTF8Encoding encoding = new UTF8Encoding();
			var data = encoding.GetBytes(String.Join("&", query_lines));

			WebRequest request = WebRequest.Create(tokenRequestUri.Uri);
			request.ContentType = "application/x-www-form-urlencoded";
			request.Method = "POST";
			request.ContentLength = data.Length;

			WebResponse response;
			try{
				Stream requestStream = request.GetRequestStream();
				requestStream.Write(data, 0, data.Length);
				requestStream.Close();
				response = request.GetResponse();
			}catch(WebException webEx){
				if (webEx.Response == null)
				{
					throw new Exception("WebException", webEx);
				}
				// The error body becomes the exception message.
				throw new Exception(new StreamReader(webEx.Response.GetResponseStream()).ReadToEnd());
			}
			String resultString = new StreamReader(response.GetResponseStream()).ReadToEnd();
			response.Close();

			TokenText = resultString;
			info.Log(Interop.LogLevel.Debug, "Refreshed!");
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// The browser fills the whole dialog; the form starts at 504×442 client size and cannot
		/// shrink below 520×480.
		/// </summary>
		private void InitializeComponent()
		{
			this.browser = new System.Windows.Forms.WebBrowser();
			this.SuspendLayout();
			// 
			// browser
			// 
			this.browser.AllowWebBrowserDrop = false;
			this.browser.Dock = System.Windows.Forms.DockStyle.Fill;
			this.browser.Location = new System.Drawing.Point(0, 0);
			this.browser.MinimumSize = new System.Drawing.Size(20, 20);
			this.browser.Name = "browser";
			this.browser.Size = new System.Drawing.Size(504, 442);
			this.browser.TabIndex = 1;
			// 
			// OAuth2Form
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(504, 442);
			this.Controls.Add(this.browser);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.MinimumSize = new System.Drawing.Size(520, 480);
			this.Name = "OAuth2Form";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Authentication";
			this.ResumeLayout(false);

		}
	}
}
