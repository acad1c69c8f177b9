/*
 * Checks that the calling user holds a role right for the current JSON-RPC method. When the
 * activity runs, the Verify property decides whether to check. A true value requires the identity
 * provider to be on, then looks up the user's identity and the method name in the role table. No
 * matching row stops the call with an exception.
 */
using System;
using System.Data;
using System.Xml.Serialization;
using Zingy.helpers;
using ormhelper;
using brarorio.jsonrpc.dsl.Core;
using brarorio.jsonrpc.dsl.identity;

namespace brarorio.jsonrpc.dsl.DSLComponents {
    [System.Serializable]
    public class DSLPermissionActivity : DSLBaseActivity {
        /// <summary>
        /// Created on the first check and reused by later runs of the same activity instance.
        /// </summary>
        private identity.CUser user;

        protected override void InternalExecute( DSLDataContext context ) {
            mnField val = Properties["Verify"];
            bool flag = false;

            // Any value bool.TryParse rejects throws, not only an empty one; "False" parses and
            // skips the check.
            if ( !bool.TryParse( val.Value, out flag ) ) {
                throw new Exception( "Field Verify is empty" );
            }

            if ( flag == true ) {
                if ( flag && !context.Environment.identityProviderOn.Value ) {
                    throw new Exception( "Identity Provider Not Allowed." );
                }

                InternalPermission( context );
            }
        }


        private void InternalPermission( DSLDataContext context ) {
            if ( user == null && context.Environment.identityProviderOn.Value ) {
                user = new CUser( context.Environment.identityProvider.provider.Value, context.Environment.identityProvider.connectionString.Value );
            }

            if ( user != null ) {
                DataTable table = user.RoleRigths( DataContext.Local.userIdentity.Value, DataContext.GetJsonRpcMethodName() );

                // No rows means no role grants this method to the user.
                if ( table.Rows.Count == 0 ) {
                    throw new Exception( string.Format( "User {0} not grated right to {1}", DataContext.Local.userLogin,
                                                        DataContext.GetJsonRpcMethodName() ) );
                }
            }
        }

        /// <summary>
        /// XmlSerializer leaves out this attribute when its value is true.
        /// </summary>
        [XmlAttribute]
        [System.ComponentModel.DefaultValue( true )]
        public Boolean isAuthorization { get; set; }
    }
}
