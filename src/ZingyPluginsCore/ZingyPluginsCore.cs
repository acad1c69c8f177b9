/*
 * Finds plugin DLLs and resolves types from them. GetPlugins finds a DLL named after each
 * subdirectory of a folder. LoadPlugins loads those paths into the shared plugins list, which
 * GetType then searches, so loading must come first.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using System.IO;

namespace Zingy.Plugins.Core
{
    public static class ZingyPluginsCore
    {
        public static List<Assembly> plugins = new List<Assembly>();

        public static List<string> GetPlugins(string path)
        {
            Directory.GetCurrentDirectory();

            var paths = new List<string>();

            if (Directory.Exists(path))
            {
                foreach(string dir in Directory.EnumerateDirectories(path))
                {
                    string name = dir.Replace(path, "");
                    // On Unix, path "plugins" and dir "plugins/Foo" give "/Foo", whose directory
                    // part "/" is removed, leaving "Foo" and the file "plugins/Foo/Foo.dll".
                    string parentName = Path.GetDirectoryName(name);
                    if (!string.IsNullOrEmpty(parentName))
                    {
		                name = name.Replace(parentName, "");
                    }
                
		            string file = dir + "/" + name + ".dll";
               
                    if(File.Exists(file)){
                        paths.Add(file);
                    }
                }
            }

            return paths;
        
        }
        public static void LoadPlugins(List<string> paths)
        {
            List<Assembly> existingAssemblies = new List<Assembly>(AppDomain.CurrentDomain.GetAssemblies());

            plugins.Clear();

            foreach(string path in paths){
                string pluginName = Path.GetFileNameWithoutExtension(path);
                // An assembly already loaded under the same simple name is reused; SingleOrDefault
                // throws if two share it.
                var existingAssembly = existingAssemblies.SingleOrDefault(_a => _a.GetName().Name == pluginName);

                if (existingAssembly == null)
                {
                    plugins.Add( Assembly.LoadFrom(path));
                }else{
                    plugins.Add(existingAssembly);
                }
            }

        }

        public static Type GetType(string typename)
        {

            Type foundType = null;

            foreach (Assembly assembly in plugins)
            {
                // Matches the short name without namespace, so the first plugin in list order
                // wins; null if none.
                Type type = assembly.GetTypes().FirstOrDefault(
                    _type => _type.Name == typename
                );

                if (type != null)
                {

                    foundType = type;
                    break;
                }

            }

            return foundType;

        }    
    }
}
