/*
 * Declares a serializable activity deriving from DSLBaseActivity that adds no members, so all its
 * behaviour comes from the base class.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Xml.XPath;
using System.Xml.Xsl;
using System.Xml.Serialization;
using System.Security.Policy;
using Microsoft.CSharp;
using brarorio.jsonrpc.dsl.Core;

namespace brarorio.jsonrpc.dsl.DSLComponents
{
    [Serializable]
    public class DSLT4 : DSLBaseActivity
    {
    }
}
