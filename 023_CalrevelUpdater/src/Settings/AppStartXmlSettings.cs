/*
 * Holds the updater's paths and launch options and stores them as XML in AppStart.xml in the
 * executable's folder, using XmlSerializer with a Settings root element. Default loads the file
 * once and caches the result. Load writes a file of defaults when none exists and falls back to
 * in-memory defaults when the file can't be read. The field initializers are the defaults;
 * XmlSerializer builds the object through the parameterless constructor, so any element missing
 * from the file keeps its default. GetExecPath combines BuildRoot, CurBuild and AppExecutable,
 * which an AppStartRedirect.xml file in the build folder can redirect.
 */
using System;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace Calrevel.Updater.Settings
{
    [XmlRoot("Settings")]
    public class AppStartXmlSettings : ISettings
    {
        private static string defaultSettingsFileName;
        private static ISettings defaultSettings;
        /// <summary>
        /// The path is computed on first use from the executing assembly's location and then
        /// cached, so it stays the same for the life of the process.
        /// </summary>
        private static string DefaultSettingsFileName
        {
            get
            {
                if (string.IsNullOrEmpty(defaultSettingsFileName))
                {
                    Assembly assembly = Assembly.GetExecutingAssembly();
                    string exeDir = Path.GetDirectoryName(assembly.Location);
                    defaultSettingsFileName = Path.Combine(exeDir, "AppStart.xml");
                }

                return defaultSettingsFileName;
            }
        }

        /// <summary>
        /// Load runs only on the first access. Its result is cached and shared from then on,
        /// including the fallback default object returned after a load error.
        /// </summary>
        public static ISettings Default
        {
            get
            {
                if (defaultSettings == null)
                {
                    defaultSettings = Load();
                }

                return defaultSettings;
            }
        }

        private string requiredLocalUserName;
        public string RequiredLocalUserName
        {
            get
            {
                return requiredLocalUserName;
            }

            set
            {
                requiredLocalUserName = value;
            }
        }

        /// <summary>
        /// Unlike the other path defaults, this one has no drive root.
        /// </summary>
        private string updateRoot = @"Applications\Phoenix\";
        public string UpdateRoot
        {
            get
            {
                return updateRoot;
            }

            set
            {
                updateRoot = value;
            }
        }

        private string updatesProcessedDirectory = @"c:\Applications\UpdatesProcessed";
        public string UpdatesProcessedDirectory
        {
            get
            {
                return updatesProcessedDirectory;
            }

            set
            {
                updatesProcessedDirectory = value;
            }
        }

        private string updateDirectory = @"C:\Applications\NewUpdate";
        public string UpdateDirectory
        {
            get
            {
                return updateDirectory;
            }

            set
            {
                updateDirectory = value;
            }
        }

        private string buildRoot = @"c:\Applications\Phoenix";
        public string BuildRoot
        {
            get
            {
                return buildRoot;
            }

            set
            {
                buildRoot = value;
            }
        }

        private string appStartDirectory = @"c:\AppStart";
        public string AppStartDirectory
        {
            get
            {
                return appStartDirectory;
            }

            set
            {
                appStartDirectory = value;
            }
        }

        /// <summary>
        /// Together with BuildRoot this names the build folder; with the defaults that is
        /// c:\Applications\Phoenix\Version 0.0.0.
        /// </summary>
        private string curBuild = "Version 0.0.0";
        public string CurBuild
        {
            get
            {
                return curBuild;
            }

            set
            {
                curBuild = value;
            }
        }

        private string appExecutable = "UbiNodeConsole.exe";
        public string AppExecutable
        {
            get
            {
                return appExecutable;
            }

            set
            {
                appExecutable = value;
            }
        }

        private bool runExecutableAsAdministrator = true;
        public bool RunExecutableAsAdministrator
        {
            get
            {
                return runExecutableAsAdministrator;
            }

            set
            {
                runExecutableAsAdministrator = value;
            }
        }

        private const string appstartRedirectFile = "AppStartRedirect.xml";
        /// <summary>
        /// With the defaults and no redirect file, the result is c:\Applications\Phoenix\Version
        /// 0.0.0\UbiNodeConsole.exe. A redirect with ServerPath "Server" and PathIsRelative true
        /// gives ...\Version 0.0.0\Server\UbiNodeConsole.exe. With PathIsRelative false, ServerPath
        /// replaces the build folder entirely.
        /// </summary>
        public string GetExecPath()
        {
            string buildDir = Path.Combine(BuildRoot, CurBuild);
            string redirectFile = Path.Combine(buildDir, appstartRedirectFile);

            if (File.Exists(redirectFile))
            {
                try
                {
                    XDocument doc;
                    // DTD processing is prohibited and no resolver is set, so a redirect file that
                    // contains a DTD throws and is handled by the catch below.
                    XmlReaderSettings readerSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
                    using (XmlReader reader = XmlReader.Create(redirectFile, readerSettings))
                    {
                        doc = XDocument.Load(reader);
                    }

                    // If an element is missing, Element returns null and the .Value access throws.
                    // bool.Parse accepts only "true" or "false", in any case. In either failure
                    // the catch keeps the unredirected build folder, because buildDir is assigned
                    // only after all parsing has succeeded.
                    XElement serverRedirect = doc.Element("ServerRedirect");
                    string serverPath = serverRedirect.Element("ServerPath").Value;
                    bool pathIsRelative = bool.Parse(serverRedirect.Element("PathIsRelative").Value);

                    if (pathIsRelative)
                    {
                        // Path.Combine returns serverPath alone when it is rooted, so an absolute
                        // path here behaves like the non-relative branch.
                        buildDir = Path.Combine(buildDir, serverPath);
                    }
                    else
                    {
                        buildDir = serverPath;
                    }
                }
                catch (Exception exception)
                {
                    AppStart.DefaultAppStart.Log(exception, "Exception parsing server redirect file");
                }
            }

            return Path.Combine(buildDir, AppExecutable);
        }

        public static ISettings Load()
        {
            // On first run the defaults are written to disk, so the file exists for editing
            // afterwards.
            if (!File.Exists(DefaultSettingsFileName))
            {
                AppStartXmlSettings newSettings = new AppStartXmlSettings();
                newSettings.Save();
                return newSettings;
            }

            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(AppStartXmlSettings));
                using (FileStream fs = File.OpenRead(DefaultSettingsFileName))
                {
                    return (AppStartXmlSettings)serializer.Deserialize(fs);
                }
            }
            catch(Exception exception)
            {
                // A file that fails to deserialize is logged and left untouched. The defaults are
                // returned without being saved over it.
                AppStart.DefaultAppStart.Log(exception, "Failed to load settings file");
                return new AppStartXmlSettings();
            }
        }

        /// <summary>
        /// File.Create overwrites any existing file. When writing fails this returns false instead
        /// of throwing.
        /// </summary>
        public bool Save()
        {
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(AppStartXmlSettings));
                using (FileStream fs = File.Create(DefaultSettingsFileName))
                {
                    serializer.Serialize(fs, this);
                }

                return true;
            }
            catch(Exception exception)
            {
                AppStart.DefaultAppStart.Log(exception, "Failed to save settings file");
                return false;
            }
        }
    }
}
