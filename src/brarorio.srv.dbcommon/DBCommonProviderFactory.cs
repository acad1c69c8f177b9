/*
 * Turns a provider assembly name into its DbProviderFactory by reflection and caches the result
 * per name. On a cache miss it loads the assembly and takes the first type whose base type name
 * contains "DbProviderFactory" and whose full name contains the provider name. It then reads that
 * type's public static Instance field.
 */
using System;
using System.Collections.Concurrent;
using System.Data.Common;
using System.Linq;
using System.Reflection;

namespace brarorio.srv.dbcommon
{
    public static class DBCommonProviderFactory
    {
        static ConcurrentDictionary<string, object> providers = new ConcurrentDictionary<string, object>();

        public static DbProviderFactory GetFactory(string ProviderName)
        {

            object aProvider = null;
            providers.TryGetValue(ProviderName, out aProvider);
            if (aProvider == null)//Провайдер не найден. Сформировать.
            {
                Assembly assemblyDll = Assembly.Load(ProviderName);
                if (assemblyDll != null)
                {
                    Type[] types = assemblyDll.GetTypes();
                    Type baseClassType = types.FirstOrDefault(x => x.BaseType != null && x.BaseType.Name.Contains("DbProviderFactory") && x.FullName.Contains(ProviderName));
                    if (baseClassType != null)
                    {
                        FieldInfo fieldInfo = baseClassType.GetField("Instance");
                        aProvider = fieldInfo.GetValue(null);
                        // If two threads miss at the same moment, GetOrAdd keeps whichever
                        // instance was stored first, so every caller gets the same factory object.
                        aProvider = providers.GetOrAdd(ProviderName, aProvider);
                    }
                }
            }
            // When the assembly holds no matching type, aProvider is still null here and null is
            // returned.
            return (DbProviderFactory)aProvider;
        }

    }
}
