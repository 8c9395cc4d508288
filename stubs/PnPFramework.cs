// Stand-in for PnP.Framework's AuthenticationManager, which no registry serves. Sign-in is not
// rebuilt: a real MSAL public client holds the token cache and hands it to onTokenCacheCreated,
// GetContextAsync reads the accounts through that cache and opens the stand-in ClientContext.
using System;
using System.Threading.Tasks;
using Microsoft.Identity.Client;
using Microsoft.SharePoint.Client;

namespace PnP.Framework
{
	public class AuthenticationManager
	{
		private readonly IPublicClientApplication _app;

		private AuthenticationManager(IPublicClientApplication app)
		{
			_app = app;
		}

		public static AuthenticationManager CreateWithInteractiveLogin(string clientId, string redirectUrl = null,
		                                                              Action<ITokenCache> onTokenCacheCreated = null)
		{
			var app = PublicClientApplicationBuilder.Create(clientId).WithRedirectUri(redirectUrl).Build();
			onTokenCacheCreated?.Invoke(app.UserTokenCache);
			return new AuthenticationManager(app);
		}

		public async Task<ClientContext> GetContextAsync(string siteUrl)
		{
			await _app.GetAccountsAsync();
			return new ClientContext(siteUrl);
		}
	}
}
