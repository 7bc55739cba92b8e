/*
 * Loads a chosen Sylalix Desktop Client assembly into its own AppDomain and calls static methods
 * on it by class and method name. The constructor creates the domain rooted at the client folder,
 * checks the assembly's signature and then creates a ProxyObject inside that domain, whose calls
 * cross the boundary by reference. Dispose unloads the domain, releasing the client. Create is the
 * only way to get an instance, and it requires the client file to exist.
 */
using System;
using System.IO;
using System.Reflection;
using Sylalix.Desktop.Host.Util;

namespace Sylalix.Desktop.Host
{
    public class DesktopClientWrapper : IDisposable
    {
        private const string DesktopClientNamespace = "Sylalix.Desktop.Client";

        private readonly AppDomain _appDomain;
        private readonly ProxyObject _proxyObject;

        private DesktopClientWrapper(FileInfo clientFileInfo)
        {
            // ApplicationBase makes the client folder the probing root for Assembly.Load in the
            // new domain, and shadow copying runs from copies of the assemblies, leaving the files
            // in that folder unlocked.
            var appDomainSetup = new AppDomainSetup
            {
                ApplicationBase = clientFileInfo.DirectoryName,
                ShadowCopyFiles = "true"
            };

            _appDomain = AppDomain.CreateDomain(DesktopClientNamespace, AppDomain.CurrentDomain.Evidence, appDomainSetup);

            try
            {
                var localAssemblyFile = typeof(ProxyObject).Assembly.Location;

                // The signature check happens before any client code is loaded into the domain.
                SignatureChecker.ValidateAssemblyTrusted(clientFileInfo.FullName);

                // The proxy type lives in the host assembly, so that file is loaded into the new
                // domain; as a MarshalByRefObject the result is a remote reference, and Load and
                // ExecuteMethod run inside that domain.
                _proxyObject = (ProxyObject)_appDomain.CreateInstanceFromAndUnwrap(localAssemblyFile, typeof(ProxyObject).FullName);
                _proxyObject.Load(clientFileInfo.Name);
            }
            catch
            {
                // No wrapper is returned whose Dispose could unload the domain.
                AppDomain.Unload(_appDomain);
                throw;
            }
        }

        public static DesktopClientWrapper Create(string version = null)
        {
            var clientFileInfo = ApplicationSettings.GetDesktopClientFileInfo(version);
            if (!clientFileInfo.Exists)
            {
                throw new FileNotFoundException("Sylalix Desktop Client was not found.", clientFileInfo.FullName);
            }

            return new DesktopClientWrapper(clientFileInfo);
        }

        public void Dispose()
        {
            if (_appDomain != null)
            {
                AppDomain.Unload(_appDomain);
            }
        }

        public void Start(string[] args)
        {
            _proxyObject.ExecuteMethod("DesktopClient", "Start", new object[] {args});
        }

        public void ForceUpdate(string[] args)
        {
            _proxyObject.ExecuteMethod("DesktopClient", "ForceUpdate", new object[] { args });
        }

        public void Uninstall()
        {
            _proxyObject.ExecuteMethod("Uninstaller", "Uninstall");
        }

        private class ProxyObject : MarshalByRefObject
        {
            private Assembly _assembly;

            public void Load(string name)
            {
                if (name == null)
                {
                    throw new ArgumentNullException(nameof(name));
                }

                // Loads by simple name, "Sylalix.Desktop.Client" for "Sylalix.Desktop.Client.dll",
                // resolved against the domain's ApplicationBase.
                _assembly = Assembly.Load(Path.GetFileNameWithoutExtension(name));
            }

            public void ExecuteMethod(string className, string methodName, object[] args = null)
            {
                var clientType = _assembly.GetType($"{DesktopClientNamespace}.{className}");
                // Invoke gets no target object, so the method found must be static; Start and
                // ForceUpdate wrap their string array in a one-element object[] so it arrives as a
                // single parameter.
                var method = clientType.GetMethod(methodName, BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance);

                if (method == null)
                {
                    throw new NotSupportedException($"Method '{methodName}' not available in this version of Sylalix Desktop Client.");
                }

                method.Invoke(null, args ?? new object[0]);
            }
        }
    }
}
