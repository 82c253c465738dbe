/*
 * Builds a proxy assembly from a text template on disk, loads it, and forwards four parameterless
 * calls to one instance of a type inside it, found by reflection. The static constructor runs
 * once. It decides whether to rebuild the proxy DLL and compiles it if so, then resolves the
 * methods and creates the shared instance. All instance wrappers share those static fields, so
 * every object of this class talks to the same proxy.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.CodeDom.Compiler;
using Microsoft.CSharp;

namespace Subassembly
{
    internal class CH_DE_Graben_verbaut_gemaess_EN1610_V2020
    {
        /// <summary>
        /// Single proxy instance shared by all wrappers; it stays null if loading or type lookup
        /// fails.
        /// </summary>
        private static object _subassemblyProxy;
        private static MethodInfo _DrawMethod;
        private static MethodInfo _GetLogicalNamesMethod;
        private static MethodInfo _GetInputParametersMethod;
        private static MethodInfo _GetOutputParametersMethod;

        static CH_DE_Graben_verbaut_gemaess_EN1610_V2020()
        {
            _subassemblyProxy = null;
            _DrawMethod = null;
            _GetLogicalNamesMethod = null;
            _GetInputParametersMethod = null;
            _GetOutputParametersMethod = null;

            // The DLL lives beside this assembly, but the template is looked up beside the host
            // executable, so the two paths can be in different folders.
            string executingAssemblyFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string dllFile = Path.Combine(executingAssemblyFolder, "5d525468057f4264a3600933b7deb29d_Proxy.dll");

            string appPath = Path.GetDirectoryName(Application.ExecutablePath);
            string templateFilePath = Path.Combine(appPath, "ProxyDllTemplate.tpl");

            bool needRecompile = false;
            
            //rebuild the dll if it doesn't exist or the template file is newer; without a template an existing dll is loaded as it is
            if (!File.Exists(dllFile)) needRecompile = true;
            else
            {
                if (File.Exists(templateFilePath))
                {
                    DateTime dllWriteTime = File.GetLastWriteTime(dllFile);
                    DateTime templateWriteTime = File.GetLastWriteTime(templateFilePath);
                    // Example: a DLL written at 10:00 and a template saved at 10:05 gives
                    // dllWriteTime < templateWriteTime, so the proxy is rebuilt.
                    if (dllWriteTime < templateWriteTime) needRecompile = true;
                }
            }

            if (needRecompile)
            {
                // Reached with no template only when the DLL is also missing; ReadAllText then
                // throws out of the static constructor.
                string proxySourceCode = File.ReadAllText(templateFilePath);
                // Replace swaps every occurrence of each placeholder with literal text before
                // compiling.
                proxySourceCode = proxySourceCode.Replace("%SubassemblyClassName_Proxy%", "CH_DE_Graben_verbaut_gemaess_EN1610_V2020");
                proxySourceCode = proxySourceCode.Replace("%XamlFileName_Proxy%", "5d525468057f4264a3600933b7deb29d");
                proxySourceCode = proxySourceCode.Replace("%Version_Proxy%", "13.0.613.0");

                string[] assembliesReferenced = { "System.Windows.Forms.dll", "Microsoft.CSharp.dll", "System.dll" };

                // The old DLL is removed first so the compiler writes a fresh file at the same
                // path.
                if (File.Exists(dllFile)) File.Delete(dllFile);
                CompileCodes(proxySourceCode, assembliesReferenced, dllFile);
            }
            InitializeMethods(dllFile);
        }

        private static void InitializeMethods(string dllFile)
        {
            try
            {
                // Any exception here is swallowed, so fields not yet assigned stay null; GetType
                // with true throws if the type is absent.
                Assembly proxyDll = Assembly.LoadFrom(dllFile);
                Type proxyType = proxyDll.GetType("Autodesk.SubassemblyComposer.CivilRuntime.CH_DE_Graben_verbaut_gemaess_EN1610_V2020", true);
                _DrawMethod = proxyType.GetMethod("Draw");
                _GetLogicalNamesMethod = proxyType.GetMethod("GetLogicalNames");
                _GetInputParametersMethod = proxyType.GetMethod("GetInputParameters");
                _GetOutputParametersMethod = proxyType.GetMethod("GetOutputParameters");
                // The instance is created last, after all method lookups.
                _subassemblyProxy = Activator.CreateInstance(proxyType);
            }
            catch (Exception) { }
        }

        private static void CompileCodes(string sourceCodes, string[] assembliesReferenced, string outputDLLPath)
        {
            using (CodeDomProvider provider = new CSharpCodeProvider())
            {
                // The third argument asks for debug information; the output goes to outputDLLPath.
                CompilerParameters cplist = new CompilerParameters(assembliesReferenced, outputDLLPath, true);
                cplist.GenerateExecutable = false;
                CompilerResults results = provider.CompileAssemblyFromSource(cplist, sourceCodes);
                if (results.Errors.HasErrors)
                {
                    // The exception leaves the static constructor, so the type fails to
                    // initialize.
                    throw new ApplicationException("Failed to compile assembly from source!" + results.Errors.ToString());
                }
            }
        }

        public void Draw()
        {
            // Each wrapper passes no arguments and discards the invoked method's return value.
            _DrawMethod.Invoke(_subassemblyProxy, null);
        }

        public void GetLogicalNames()
        {
            _GetLogicalNamesMethod.Invoke(_subassemblyProxy, null);
        }

        public void GetOutputParameters()
        {
            _GetOutputParametersMethod.Invoke(_subassemblyProxy, null);
        }

        public void GetInputParameters()
        {
            _GetInputParametersMethod.Invoke(_subassemblyProxy, null);
        }
    }
}
