/*
 * Finds out whether the Silverlight runtime launcher is present, reads a Silverlight package's
 * manifest and writes an HTML page that hosts the package. LocateSSlLauncher first walks the
 * SdkAssembly probe table through LocateAssemblyRedist, then falls back to a file under Program
 * Files, and IsSilverlightInstalled caches whether that search found anything.
 * GetSilverlightPackageInfo opens the package as a zip archive and parses its manifest entry into
 * a SilverlightPackageInfo. WriteHostPage fills the HTML template with the package's names and
 * writes the page beside the package.
 */
using System;
using System.Text;
using System.IO;
using System.Xml;
using Ionic.Zip;
using Microsoft.Win32;
using GaltaVan.Diagnostics;
using App.Ranges;

namespace GaltaVan.Profiler
{
    public static class SilverlightHelper
    {
        /// <summary>
        /// Compared against each whole zip entry name, ignoring case, so only an entry with exactly
        /// this name is taken as the manifest.
        /// </summary>
        private const string cAppManifestName = "AppManifest.xaml";
        /// <summary>
        /// XML namespace that the Deployment and Deployment.Resources elements must carry to be
        /// found.
        /// </summary>
        private const string cDeploymentSchemaName = "http://schemas.microsoft.com/client/2007/deployment";

        /// <summary>
        /// Null until IsSilverlightInstalled first runs, then holds that first answer for the rest
        /// of the process.
        /// </summary>
        private static bool? cSilverlightInstalled;
        private const int cFailureHtmlPage = 42;

        /// <summary>
        /// Used as a composite format string, so every literal CSS or JavaScript brace is doubled;
        /// {0} is the page title, {1} the package source and {2} the minimum runtime version, which
        /// also appears in the link's v parameter.
        /// </summary>
        private const string cFailureHtmlPageStr = @"<!DOCTYPE html PUBLIC ""-//W3C//DTD XHTML 1.0 Transitional//EN"" ""http://www.w3.org/TR/xhtml1/DTD/xhtml1-transitional.dtd"">
<html xmlns=""http://www.w3.org/1999/xhtml"" >
<!-- saved from url=(0014)about:internet -->
<head>
    <title>{0}</title>
    <style type=""text/css"">
    html, body {{
	    height: 100%;
	    overflow: auto;
    }}
    body {{
	    padding: 0;
	    margin: 0;
    }}
    #silverlightControlHost {{
	    height: 100%;
	    text-align:center;
    }}
    </style>
    
    <script type=""text/javascript"">
        function onSilverlightError(sender, args) {{
            var appSource = """";
            if (sender != null && sender != 0) {{
              appSource = sender.getHost().Source;
            }}
            
            var errorType = args.ErrorType;
            var iErrorCode = args.ErrorCode;
 
            if (errorType == ""ImageError"" || errorType == ""MediaError"") {{
              return;
            }}
 
            var errMsg = ""Unhandled Error in Silverlight Application "" +  appSource + ""\n"" ;
 
            errMsg += ""Code: ""+ iErrorCode + ""    \n"";
            errMsg += ""Category: "" + errorType + ""       \n"";
            errMsg += ""Message: "" + args.ErrorMessage + ""     \n"";
 
            if (errorType == ""ParserError"") {{
                errMsg += ""File: "" + args.xamlFile + ""     \n"";
                errMsg += ""Line: "" + args.lineNumber + ""     \n"";
                errMsg += ""Position: "" + args.charPosition + ""     \n"";
            }}
            else if (errorType == ""RuntimeError"") {{           
                if (args.lineNumber != 0) {{
                    errMsg += ""Line: "" + args.lineNumber + ""     \n"";
                    errMsg += ""Position: "" +  args.charPosition + ""     \n"";
                }}
                errMsg += ""MethodName: "" + args.methodName + ""     \n"";
            }}
 
            throw new Error(errMsg);
        }}
    </script>
</head>
<body>
    <form id=""form1"" style=""height:100%"">
    <div id=""silverlightControlHost"">
        <object data=""data:application/x-silverlight-2,"" type=""application/x-silverlight-2"" width=""100%"" height=""100%"">
		  <param name=""source"" value=""{1}""/>
		  <param name=""onError"" value=""onSilverlightError"" />
		  <param name=""background"" value=""white"" />
		  <param name=""minRuntimeVersion"" value=""{2}"" />
		  <param name=""autoUpgrade"" value=""true"" />
		  <a href=""http://go.microsoft.com/fwlink/?LinkID=149156&v={2}"" style=""text-decoration:none"">
 			  <img src=""http://go.microsoft.com/fwlink/?LinkId=161376"" alt=""Get Microsoft Silverlight"" style=""border-style:none""/>
		  </a>
	    </object><iframe id=""_sl_historyFrame"" style=""visibility:hidden;height:0px;width:0px;border:0px""></iframe></div>
    </form>
</body>
</html>";

        /// <summary>
        /// Shared logger for the warnings and errors raised by the package-reading, launcher-search
        /// and page-writing paths.
        /// </summary>
        private static readonly ILogger cLog = LoggerManager.GetLogger("GaltaVan.Profiler.SilverlightHelper");

        /// <summary>
        /// Probe table searched in order by LocateAssemblyRedist; every entry is tried once with
        /// its root path and again with its sub path alone.
        /// </summary>
        private static readonly ProbeEntry[] SdkAssembly = new ProbeEntry[]
		                                    	{
													new ProbeEntry { RootPath = "probe-root", SubPath = "probe-path-01"},
													new ProbeEntry { RootPath = "probe-root", SubPath = "probe-path-02"},
													new ProbeEntry { RootPath = "probe-root", SubPath = "probe-path-03"},
													new ProbeEntry { RootPath = "probe-root", SubPath = "probe-path-04"},
													new ProbeEntry { RootPath = "probe-root", SubPath = "probe-path-05"},
													new ProbeEntry { RootPath = "probe-root", SubPath = "probe-path-06"},
													new ProbeEntry { RootPath = "probe-root", SubPath = "probe-path-07"},
													new ProbeEntry { RootPath = "probe-root", SubPath = "probe-path-08"},
													new ProbeEntry { RootPath = "probe-root", SubPath = "probe-path-09"},
													new ProbeEntry { RootPath = "probe-root", SubPath = "probe-path-10"},
													new ProbeEntry { RootPath = "probe-root", SubPath = "probe-path-11"},
													new ProbeEntry { RootPath = "probe-root", SubPath = "probe-path-12"} };

        /// <summary>
        /// Gets a value indicating whether silverlight 2 is installed.
        /// </summary>
        public static bool IsSilverlightInstalled
        {
            get
            {
                // The search runs only on the first read; later reads return the cached value,
                // even if the runtime is installed or removed afterwards.
                if (cSilverlightInstalled == null)
                {
                    // Any non-empty path, whether from the probe table or the Program Files
                    // fallback, counts as installed.
                    if (string.IsNullOrEmpty(LocateSSlLauncher()))
                    {
                        cSilverlightInstalled = false;
                    }
                    else
                    {
                        cSilverlightInstalled = true;
                    }
                }

                return cSilverlightInstalled.Value;
            }
        }

        public static SilverlightPackageInfo GetSilverlightPackageInfo(string packagePath)
        {
            try
            {
                // Any failure to open or parse the archive, including a malformed manifest, is
                // caught below, so callers see null rather than an exception.
                using (var zipFile = ZipFile.Read(packagePath))
                {
                    // Test for AppManifest.xaml file.
                    foreach (var entry in zipFile.Entries)
                    {
                        // Only the first matching entry is parsed; the loop returns as soon as it
                        // is found.
                        if (entry.FileName.Equals(cAppManifestName, StringComparison.InvariantCultureIgnoreCase))
                        {
                            return GetSilverlightPackageInfo(entry);
                        }
                    }

                }
            }
            catch (Exception x)
            {
                cLog.Warn("Failed to read silverlight package.", x);
            }
            // Also reached when no entry matches, so null means either no manifest or an
            // unreadable package.
            return null;
        }

        private static SilverlightPackageInfo GetSilverlightPackageInfo(ZipEntry zipEntry)
        {
            bool debugEnable = false;

            using (var stream = zipEntry.OpenReader())
            {
                var xmlDoc = new XmlDocument();
                xmlDoc.Load(stream);
                // The element indexer matches by local name and namespace, so a root element
                // without the deployment namespace yields null and leaves debugEnable false.
                var rootElement = xmlDoc["Deployment", cDeploymentSchemaName];
                if (rootElement != null)
                {
                    XmlElement resourcesElement = rootElement["Deployment.Resources", cDeploymentSchemaName];
                    if (resourcesElement != null)
                    {
                        // This one-argument lookup matches the child by its qualified name, not by
                        // the deployment namespace; its mere presence sets the flag, and its
                        // content is never read.
                        if (resourcesElement["ResourceDictionary"] != null)
                        {
                            debugEnable = true;
                        }
                    }
                }
            }

            return new SilverlightPackageInfo(debugEnable);
        }

        private static string LocateAssemblyRedist(ProbeEntry[] aInfo)
        {
            // One buffer, 260 characters in capacity, is reused by every probe call in both
            // passes.
            StringBuilder pathBuilder = new StringBuilder(260);
            // Starts at the buffer's capacity and is passed by reference, so whatever value one
            // probe leaves here is what the next probe receives.
            int pathLength = pathBuilder.Capacity;
            foreach (var asmInfo in aInfo)
            {
                // Entries without a root path are skipped in this pass but are still tried in the
                // sub-path pass below.
                if (!string.IsNullOrEmpty(asmInfo.RootPath))
                {
                    ProbeResult result = ProbeMethods.ProbeRootPath(
                        asmInfo.RootPath, asmInfo.SubPath, pathBuilder, ref pathLength);

                    // Either result ends the search and returns whatever the probe left in the
                    // buffer.
                    if (result == ProbeResult.INSUFFICIENT_BUFFER ||
                        result == ProbeResult.S_OK)
                    {
                        return pathBuilder.ToString();
                    }
                }
            }

            // Second pass, reached only when no root-path probe succeeded; it tries every entry's
            // sub path on its own, in table order.
            foreach (var asmInfo in aInfo)
            {
                ProbeResult result = ProbeMethods.ProbeSubPath(
                      asmInfo.SubPath, pathBuilder, ref pathLength);

                if (result == ProbeResult.INSUFFICIENT_BUFFER ||
                    result == ProbeResult.S_OK)
                {
                    return pathBuilder.ToString();
                }   
            }


            // Empty rather than null, which LocateSSlLauncher takes as the signal to try its
            // Program Files fallback.
            return string.Empty;            
        }
 

        /// <summary>
        /// Helper method to locate sslauncher.dll
        /// </summary>
        public static string LocateSSlLauncher()
        {
            string sslLauncher = LocateAssemblyRedist(SdkAssembly);

            if (string.IsNullOrEmpty(sslLauncher))
            {
                try
                {
                    string progFiles;
                    // On a 64-bit OS the 32-bit Program Files folder is used; otherwise the
                    // ordinary Program Files folder is used.
                    if( GaltaVan.Diagnostics.ProcessInfo.Is64BitOperatingSystem )
                        progFiles = FolderPaths.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
                    else
                        progFiles = FolderPaths.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

                    if (!string.IsNullOrEmpty(progFiles))
                    {
                        var ssl =Path.Combine(progFiles, @"Microsoft Silverlight\sllauncher.dll");
                        // The path is returned only if the file is really there; otherwise
                        // sslLauncher keeps the empty string from the probe search.
                        if (File.Exists(ssl))
                        {
                           sslLauncher = ssl;
                        }
                    }
                }
                catch (Exception x )
                {
                   // Fatal exceptions are rethrown; any other exception is logged and the method
                   // returns the empty result.
                   if (ExceptionManager.IsFatalException(x))
                   {
                       throw;
                   }
                   cLog.Error("Failure while testing for asslauncher.dll", x);
                }
            }

            return sslLauncher;
        }
        
        /// <summary>
        /// Writes an html host page for the package, next to the package file.
        /// </summary>
        /// <returns>The path of the written page.</returns>
        internal static string WriteHostPage(string packagePath, bool hasDebugInfo)
        {
            // Fails before any path is built if the package file does not exist.
            ArgumentValidation.AssertFileExists(packagePath, "packagePath");

            string packageDirectory = Path.GetDirectoryName(packagePath);
            string packageFileName = Path.GetFileName(packagePath);
            // Example: for C:\pkg\App.xap this gives App, so the page becomes C:\pkg\App.html,
            // titled App, with source App.xap.
            string packageName = Path.GetFileNameWithoutExtension(packagePath);
            string defaultPageName = packageName + ".html";
            String defaultFullPageName = Path.Combine(packageDirectory, defaultPageName);

            try
            {
                // Passing false overwrites an existing page of the same name instead of appending
                // to it.
                using (var streamWriter = new StreamWriter(defaultFullPageName, false, Encoding.UTF8))
                {
                    // The source parameter is only the package's file name, so the page works only
                    // while it sits in the package's directory.
                    streamWriter.Write(cFailureHtmlPageStr, packageName, packageFileName, new Version(4, 0, 50726, 0).ToString());
                }
            }
            catch (Exception)
            {
                cLog.Warn("Failed to write failure html page");
                // Removes a partly written page before the exception is rethrown to the caller.
                FileUtils.MaybeDeleteFile(defaultFullPageName);
                throw;
            }

            return defaultFullPageName;
        }

        /// <summary>
        /// One probe target: the root path used in the first pass and the sub path used in both
        /// passes.
        /// </summary>
        private struct ProbeEntry
        {
            internal string RootPath;
            internal string SubPath;
        }
    }
}
