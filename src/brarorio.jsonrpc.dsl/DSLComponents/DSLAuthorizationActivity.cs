/*
 * Authenticates the caller for a DSL pipeline step and records who they are. Depending on the
 * "Method" property and the Authorization header, it takes one of three paths. It checks Basic
 * credentials against an identity provider and issues a JWT, or it validates a Bearer JWT and
 * copies its identity claims, or it treats the caller as Anonymous and issues a token. Identity
 * goes into DataContext.Local as userIdentity and userLogin, and the token goes into
 * DataContext.Environment.authToken. MakeJwt reads those Local values, so they must be set before
 * it runs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Xml.Serialization;
using brarorio.jsonrpc.dsl.Core;
using brarorio.jsonrpc.dsl.identity;
using Zingy.helpers;

namespace brarorio.jsonrpc.dsl.DSLComponents
{
    [Serializable]

    public class DSLAuthorizationActivity : DSLBaseActivity
    {
        protected override void InternalExecute(DSLDataContext context)
        {
            mnField method;
            method = Properties["Method"];
            // The provider client is built once per activity instance, and only when the
            // environment switches the identity provider on. Otherwise user stays null and every
            // Basic login is rejected.
            if (user == null && ((dynamic)context.Environment).identityProviderOn.Value)
            {
                user = new CUser(((dynamic)context.Environment).identityProvider.provider.Value, ((dynamic)context.Environment).identityProvider.connectionString.Value);
            }
            // A missing Method property, or the value "NONE", ends the step without checking
            // anything or setting a token.
            if (method == null)
            {
                IsFinish = true;
            }
            else if (method.Value.Equals("NONE"))
            {
                IsFinish = true;

            }
            else
            {
                string token;  token = "";
                if (context.httpContext.Request.Headers.Keys.Contains("Authorization") ){
					string authorizationHeader; authorizationHeader = String.Format("{0}",context.httpContext.Request.Headers["Authorization"]);
					// Any header containing "Basic" is parsed as a username and password. Every
					// other header value is handled as a Bearer token.
					if (authorizationHeader.Contains("Basic") ){
					BasicAuthorizationParse credentials;  credentials = new BasicAuthorizationParse(authorizationHeader);

                        bool isAuthorization;
                        // Authorization also writes userIdentity, which MakeJwt then puts into the
                        // token together with the userLogin set just below.
                        isAuthorization = Authorization(credentials.username, credentials.password);
						((dynamic)DataContext.Local).userLogin = credentials.username;
						if (isAuthorization)
							token = MakeJwt();
						else
							throw new Exception("Login or password not valid. Permission denied.");
					}else{
						// The "Bearer " prefix is removed before the token is checked against the
						// environment's issuer, audience and secureKey.
						if (ValidateJwt(authorizationHeader.Replace("Bearer ", "")))
					{
					JwtSecurityTokenHandler tokenHandler; tokenHandler = new JwtSecurityTokenHandler();
					JwtSecurityToken jwtSecurityToken; jwtSecurityToken = tokenHandler.ReadJwtToken(authorizationHeader.Replace("Bearer ", ""));
						// These are the standard name-identifier and name claim types that MakeJwt
						// writes, so a token issued here maps back into the same Local fields. On
						// this path token stays empty, so authToken is set to an empty string.
						foreach (Claim c in jwtSecurityToken.Claims)
						{
							if ( c.Type.Equals("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier")){
								((dynamic)DataContext.Local).userIdentity = c.Value;
							}
							if ( c.Type.Equals("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name")){
								((dynamic)DataContext.Local).userLogin = c.Value;
							}
						}
					}
					else
					{
						throw new Exception("Token not valid. Permission denied.");

					}

			}
					((dynamic)DataContext.Environment).authToken = token;

                }
                else
                {
					((dynamic)DataContext.Local).userIdentity = "";
					((dynamic)DataContext.Local).userLogin = "Anonymous";
					// A request with no Authorization header still gets a signed token, carrying
					// an empty identity and the login "Anonymous".
					token = MakeJwt();
					((dynamic)DataContext.Environment).authToken = token;

				}
            }
        }
		private string MakeJwt()
		{
			List<Claim> list; list = new List<Claim>();
			// The same instant is both the not-before time and the base for expiry. For example, a
			// lifeTime of 30 gives a token valid from now until 30 minutes later.
			DateTime dateExpires; dateExpires = DateTime.UtcNow;
			list.Add(new Claim("sub", String.Format("{0}",((dynamic)DataContext.Environment).sub)));
			list.Add(new Claim("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier", (string)((dynamic)DataContext.Local).userIdentity));
			list.Add(new Claim("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name", (string)((dynamic)DataContext.Local).userLogin));
			System.IdentityModel.Tokens.Jwt.JwtPayload payload;
			payload = new System.IdentityModel.Tokens.Jwt.JwtPayload((string)((dynamic)DataContext.Environment).iss, (string)((dynamic)DataContext.Environment).aud, 
					list, 
					dateExpires, 
					dateExpires.AddMinutes((double)((dynamic)DataContext.Environment).lifeTime));
					return CUser.MakeJwt(payload, (string)((dynamic)DataContext.Environment).secureKey);
		}

		private bool ValidateJwt(string authtoken)
		{
			return CUser.ValidateToken(authtoken, String.Format("{0}", ((dynamic)DataContext.Environment).iss), String.Format("{0}", ((dynamic)DataContext.Environment).aud), 
				String.Format("{0}", ((dynamic)DataContext.Environment).secureKey));
		}
        private CUser user = null;
        string userid = string.Empty;
        [XmlAttribute]
        [DefaultValue(1800)]
        public int Expires { get; set; }

        [XmlAttribute]
        [DefaultValue(true)]
        public bool isAuthorization { get; set; }

        /// <summary>
        /// Returns true only when a provider exists and its login returns a non-empty id. A null id
        /// is stored as an empty userIdentity.
        /// </summary>
        private bool Authorization(string login , string Password)
        {
            if (user != null)
            {
                userid = user.login(login, Password);
                ((dynamic) DataContext.Local).userIdentity = userid ?? "";
                return !string.IsNullOrEmpty(userid);
            }
            return false;
        }
    }
}
