/*
 * Loads a library from the Windows GAC_MSIL folder by file path and reaches an object created from
 * it through reflection. LoadAssembly tries each listed major version in turn, and
 * FindAssemblyFile picks the first version folder whose name starts with that version and a dot.
 * The two-argument constructor also creates the named type and caches its runtime type, which
 * GetProperty, SetProperty and Invoke all look members up on.
 */
using System;
using System.Reflection;
using System.Text.RegularExpressions;
using System.IO;

namespace SQLCollector
{
    public class BaseReflection
    {
        /// <summary>
        /// Major version prefixes tried in order; with "9", a folder named 9.0.x__token matches,
        /// while 90.x or 10.x does not.
        /// </summary>
        private string[] assemblyMajorVersions = { "9" };


        private Type type;

        public object Instance { get; set; }

        public BaseReflection(string name, string typeName)
        {
            LANDETROLog.LogInfo("Loading assembly {0}", name);
            var assembly = LoadAssembly(name);
            LANDETROLog.LogInfo("Finished loading assembly {0}", name);

            LANDETROLog.LogInfo("Creating instance {0}", typeName);
            Instance = assembly.CreateInstance(typeName);
            LANDETROLog.LogInfo("Finished creating instance {0}", typeName);

            type = Instance.GetType();
        }

        /// <summary>
        /// Only loads the library, so Instance and the cached type stay null and the property and
        /// invoke helpers cannot be used on an object built this way.
        /// </summary>
        public BaseReflection(string assemblyName)
        {
            LANDETROLog.LogInfo("Loading assembly {0}", assemblyName);
            LoadAssembly(assemblyName);
            LANDETROLog.LogInfo("Finished loading assembly {0}", assemblyName);                        
        }
           

        /// <summary>
        /// Looks the property up on the cached type but reads it from the instance argument, so
        /// that argument must be of that type; a missing or write-only property gives null.
        /// </summary>
        protected object GetProperty(object instance, string propertyName)
        {
            PropertyInfo property = type.GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance);
            if (property != null && property.CanRead)
            {
                return property.GetValue(instance, null);
            }
            return null;
        }

        /// <summary>
        /// Finds the method by name alone, so the name must exist and not be overloaded on the
        /// type.
        /// </summary>
        protected object Invoke(string methodName, object[] parameters)
        {
            MethodInfo method = type.GetMethod(methodName);
            return method.Invoke(Instance, parameters);
        }

        /// <summary>
        /// Missing or read-only properties are skipped without error; the value is not converted,
        /// so it must already fit the property type.
        /// </summary>
        protected void SetProperty(object instance, string propertyName, object value)
        {
            PropertyInfo property = type.GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance);
            if (property != null && property.CanWrite)
            {
                property.SetValue(instance, value, null);
            }
        }

        private FileInfo FindAssemblyFile(string assemblyName, Regex versionRegex)
        {
            var baseLocation = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "assembly", "GAC_MSIL", assemblyName);
            var di = new DirectoryInfo(baseLocation);
            foreach (var subDir in di.GetDirectories())
            {
                if (!versionRegex.IsMatch(subDir.Name))
                {
                    continue;
                }

                // Takes the named dll in the first matching folder; directory order is not
                // guaranteed, so with several builds of one major version the choice is arbitrary.
                return subDir.GetFiles(assemblyName + ".dll")[0];
            }
            return null;
        }

        private Assembly LoadAssembly(string name)
        {
            FileInfo fi = null;
            foreach (var ver in assemblyMajorVersions)
            {
                var rgx = new Regex("^" + ver + "\\.");

                fi = FindAssemblyFile(name, rgx);
                if (fi != null)
                {
                    LANDETROLog.LogInfo("Found assembly file {0}", fi.FullName);
                    break;
                }
            }
            // Reached when no version prefix matched a folder; a missing base folder for the
            // library makes FindAssemblyFile throw before this point.
            if (fi == null)
            {
                LANDETROLog.LogError("Did not find assembly file for {0}", name);
                throw new FileNotFoundException();
            }
                return Assembly.LoadFile(fi.FullName);
        }
    }
}
