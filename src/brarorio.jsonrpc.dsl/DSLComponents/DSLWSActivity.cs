/*
 * Saves and loads a DSLWSActivity as XML through XmlSerializer, so only the members XmlSerializer
 * can write survive the round trip. Serialize creates the file or overwrites it. DeSerialize
 * requires the file to exist and casts whatever it reads.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Zingy.helpers;
using brarorio.jsonrpc.dsl.Core;

namespace brarorio.jsonrpc.dsl.DSLComponents
{
  [Serializable]
  public class DSLWSActivity : DSLBaseActivity
  {
    public void Serialize(string filename)
    {
      var serializer = new XmlSerializer(typeof(DSLWSActivity));
      using (Stream writer = new FileStream(filename, FileMode.Create))
      {
        serializer.Serialize(writer, this);
      }
    }

    public static DSLWSActivity DeSerialize(string filename)
    {
      DSLWSActivity res = null;
      var serializer = new XmlSerializer(typeof(DSLWSActivity));

      using (Stream writer = new FileStream(filename, FileMode.Open))
      {
        res = (DSLWSActivity) serializer.Deserialize(writer);
      }

      return res;
    }
  }
}
