/*
 * Handles user sign-in, registration, and role and rights lookups through one ormlite Entity. It
 * also holds static helpers for cookies, MD5 hex hashing, and issuing and validating HS256 JWTs.
 * The constructor must run first, because it sets the connection and builds the Entity that every
 * instance method uses. login and registration report their outcome by return value and through
 * optional callbacks. The callbacks get an id that stays empty on failure and a message that stays
 * empty on success.
 */
using System;
using System.Collections.Specialized;
using System.Data;
using System.Data.Common;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.IdentityModel.Tokens;
using ormlite;

namespace brarorio.jsonrpc.dsl.identity
{
    [Serializable]
    public class CUser
    {
        private Entity user = null;
        /// <summary>
        /// Optional callbacks that receive the found or new user id, empty on failure, and an error
        /// message, empty on success.
        /// </summary>
        public OnClient onlogin;
        public OnClient onregistration;

        public CUser(string ProviderName,string ConnectionString)
        {
            // Registers the provider and connection string before the Entity below is created.
            DataBaseConnect.setCurrentConnect(ProviderName,ConnectionString);
            user = new Entity("mnuser", "mu", "id", "*");
        }

        
        public delegate void OnClient(string id, string message);
        
        /// <summary>
        /// Passes login and password to GetList; if rows come back, row 0's id is the result, so
        /// with duplicates only the first counts. Otherwise it returns an empty string and sends
        /// the error text to onlogin.
        /// </summary>
        public string login(string login, string password)
        {
            string resp       = string.Empty;
            string msgerr     = string.Empty;
            
            NameValueCollection p = new NameValueCollection();
            p["login"] = login;
            p["password"] = password;
            DataTable dt = user.GetList("NONE", p);
            if (dt.Rows.Count > 0) resp = $"{dt.Rows[0]["id"]}";
            else msgerr = "User does not exists";
            if (onlogin != null) onlogin(resp, msgerr); 
            return resp;
        }

        /// <summary>
        /// Returns true only when the login is not yet taken and Set returns at least one row.
        /// Failure messages cover a duplicate login, an exception from Set with its text appended,
        /// or Set giving null or no rows. onregistration fires on every path when assigned.
        /// </summary>
        public bool registration(NameValueCollection param)
        {
            string resp = string.Empty;
            string msgerr = string.Empty;
            DataTable dt = null;
            bool result = false;
            if (!Exists(param["login"]))
            {
                try
                {
                    dt = user.Set(param);
                }
                catch (Exception ex)
                {
                    msgerr= "Произошла ошибка во время регистрации: " + ex.Message;
                }

                if (dt != null && dt.Rows.Count > 0)
                {
                    resp = $"{dt.Rows[0]["id"]}";
                    result = true;
                }
                else if (string.IsNullOrEmpty(msgerr))
                {
                    msgerr = "Не удалось зарегистрировать пользователя";
                }
            }
            else
            {
                msgerr = $"Такой пользователь {param["login"]} уже зарегистрирован в системе.";
            }
            
            if (onregistration != null)
            {
                onregistration(resp,msgerr);
            }

            return result;
        }

        public DataTable Roles(string id)
        {
            DbCommand dbc = user.GetDbCommand();
            dbc.CommandText = "select mr.* from mnrole mr join mnuserrole mur on mr.id=mur.mnroleid and mur.mnuserid=@id";
            user.AddToDbCommand(ref dbc,"id",id);
            return user.Query(dbc);
        }
        
        public DataTable one(string id)
        {
            return user.one(id);
        }

        /// <summary>
        /// Unions rights granted through the user's roles with rights assigned to the user
        /// directly, for one named object. In each branch, MAX over flags with NULL read as 0 means
        /// one granting role suffices: roles with add 0 and 1 yield add 1. Rows are tagged 'role'
        /// or 'user' in righttype, so an object matched by both branches gives two rows.
        /// </summary>
        public DataTable RoleRigths(string userid,string ObjectName)
        {
            DbCommand dbc = user.GetDbCommand();
            dbc.CommandText = @"SELECT mri.mnregobject ,MAX(CAST(ISNULL(mri.[add], 0) AS INT)) as 'add',MAX(CAST(ISNULL(mri.[delete], 0) AS INT)) as 'delete',MAX(CAST(ISNULL(mri.[select], 0) AS INT)) as 'select',MAX(CAST(ISNULL(mri.[execute], 0)AS INT)) as 'execute',MAX(CAST(ISNULL(mri.visible, 0) AS INT)) as 'visible',MAX(CAST(ISNULL(mri.readonly,0) AS INT)) as 'readonly','role' as righttype  FROM mnuserrole mur  JOIN mnroleright mri ON(mur.mnroleid = mri.mnroleid)  JOIN mnregobject mobj ON(mri.mnregobject = mobj.id AND mobj.name = @objname)  WHERE mur.mnuserid = @id  GROUP BY mri.mnregobject 
  union all 
  SELECT mri.mnregobject  ,MAX(CAST(ISNULL(mri.[add], 0) AS INT)) as 'add'  ,MAX(CAST(ISNULL(mri.[delete], 0) AS INT)) as 'delete'  ,MAX(CAST(ISNULL(mri.[select], 0) AS INT)) as 'select'  ,MAX(CAST(ISNULL(mri.[execute], 0)AS INT)) as 'execute'  ,MAX(CAST(ISNULL(mri.visible, 0) AS INT)) as 'visible'  ,MAX(CAST(ISNULL(mri.readonly,0) AS INT)) as 'readonly'  ,'user' as righttype  FROM mnroleright mri  JOIN mnregobject mobj ON(mri.mnregobject = mobj.id AND mobj.name = @objname)  WHERE mri.mnuserid = @id  GROUP BY mri.mnregobject ";
            user.AddToDbCommand(ref dbc, "id",userid);
            user.AddToDbCommand(ref dbc, "objname", ObjectName);
            return user.Query(dbc);
        }
        
        /// <summary>
        /// True when GetList returns any row for the login alone; registration uses it to refuse
        /// duplicates.
        /// </summary>
        public bool Exists(string login)
        {
            NameValueCollection param = new NameValueCollection();
            param["login"] = login;
            DataTable dt = user.GetList("NONE", param);
            return dt.Rows.Count > 0;
        }
        
        /// <summary>
        /// Deletes any cookie of that name, then appends one expiring ihour hours from local now;
        /// with the default 0 the expiry equals the current time.
        /// </summary>
        public static void addCookie(HttpResponse resp, string name, string value, int ihour = 0)
        {
            CookieOptions co = new CookieOptions() { Expires = DateTime.Now.AddHours(ihour) };
            resp.Cookies.Delete(name);
            resp.Cookies.Append(name, value, co);
        }

        /// <summary>
        /// Writes each of the 16 MD5 digest bytes of the UTF-8 input as two lowercase hex digits,
        /// giving 32 characters; byte 10 becomes "0a".
        /// </summary>
        public static string GetMd5Hash(string input)
        {
            StringBuilder sBuilder = new StringBuilder();
            using (MD5 md5Hash = MD5.Create())
            {
                // Convert the input string to a byte array and compute the hash.
                byte[] data = md5Hash.ComputeHash(Encoding.UTF8.GetBytes(input));
                // Loop through each byte of the hashed data  
                // and format each one as a hexadecimal string.
                for (int i = 0; i < data.Length; i++)
                {
                    sBuilder.Append(data[i].ToString("x2"));
                }
            }
            
            return sBuilder.ToString();
        }
        
        /// <summary>
        /// Signs the payload with HMAC-SHA256 using the ASCII bytes of sckey and returns the
        /// compact header.payload.signature string.
        /// </summary>
        public static string MakeJwt(JwtPayload payload,string sckey)
        {
            JwtSecurityTokenHandler securityTokenHandler = new JwtSecurityTokenHandler();
            ClaimsIdentity claimsIdentity = new ClaimsIdentity(payload.Claims);
            DateTime now = DateTime.UtcNow;
            SymmetricSecurityKey securityKey = new SymmetricSecurityKey(Encoding.ASCII.GetBytes(sckey));
            SigningCredentials signingCredentials = new SigningCredentials(securityKey, "HS256");
            var header = new JwtHeader(signingCredentials);
            JwtSecurityToken securityToken = new JwtSecurityToken(header, payload);
            return securityTokenHandler.WriteToken(securityToken);
        }
        
        /// <summary>
        /// Any exception during validation, such as a bad signature, expiry, wrong issuer or
        /// audience, or a malformed token, yields false.
        /// </summary>
        public static bool ValidateToken(string authToken, string issuer, string aud, string sckey)
        {
            var securityTokenHandler = new JwtSecurityTokenHandler();
            var validationParameters = GetValidationParameters(issuer, aud, sckey);
            try
            {
                securityTokenHandler.ValidateToken(authToken, validationParameters, out _);
            }
            catch (Exception)
            {
                return false;
            }
            
            return true;
        }
        
        /// <summary>
        /// Builds the rules ValidateToken applies: issuer and audience must equal the given
        /// strings.
        /// </summary>
        private static TokenValidationParameters GetValidationParameters(string issuer,string aud,string key)
        {
            return new TokenValidationParameters()
            {
                ValidateLifetime     = true, // The generated token expires after its lifetime
                ValidateAudience     = true,
                ValidateIssuer       = true,
                ValidIssuer          = issuer,
                ValidAudience        = aud,
                IssuerSigningKey     = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(key)) // The same key as the one that generate the token
            };
        }
    }
}
