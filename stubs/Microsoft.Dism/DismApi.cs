// Stand-in for the managed DISM API (Microsoft.Dism), which no registry here serves: only the
// members that this project calls, over a Windows image kept in the XML file named by the
// environment variable DISM_IMAGE_FILE, for example
//   <image>
//     <package name="Foundation-Package">
//       <feature name="IIS-WebServerRole" state="Staged" displayName="IIS" restartRequired="No" />
//     </package>
//   </image>
// Without that variable or file the image is empty. Enabling a feature records it as Installed.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Dism
{
    public enum DismLogLevel
    {
        LogErrors,
        LogErrorsWarnings,
        LogErrorsWarningsInfo
    }

    public enum DismPackageFeatureState
    {
        NotPresent,
        UninstallPending,
        Staged,
        Removed,
        Installed,
        InstallPending,
        Superseded,
        PartiallyInstalled
    }

    public enum DismRestartType
    {
        No,
        Possible,
        Required
    }

    public class DismPackage
    {
        public string PackageName { get; internal set; }
    }

    public class DismFeature
    {
        public string FeatureName { get; internal set; }
        public DismPackageFeatureState State { get; internal set; }
    }

    public class DismPackageCollection : ReadOnlyCollection<DismPackage>
    {
        internal DismPackageCollection(IList<DismPackage> packages) : base(packages) { }
    }

    public class DismFeatureCollection : ReadOnlyCollection<DismFeature>
    {
        internal DismFeatureCollection(IList<DismFeature> features) : base(features) { }
    }

    public class DismPackageInfo
    {
        public DismFeatureCollection Features { get; internal set; }
    }

    public class DismFeatureInfo
    {
        public string DisplayName { get; internal set; }
        public DismPackageFeatureState FeatureState { get; internal set; }
        public DismRestartType RestartRequired { get; internal set; }
    }

    /// <summary>
    /// A session on the image file; the file is read at each call, so changes show at once.
    /// </summary>
    public class DismSession : IDisposable
    {
        internal DismSession(string imageFile)
        {
            ImageFile = imageFile;
        }

        internal string ImageFile { get; private set; }

        internal XDocument Load()
        {
            return !string.IsNullOrEmpty(ImageFile) && File.Exists(ImageFile) ? XDocument.Load(ImageFile) : new XDocument(new XElement("image"));
        }

        /// <summary>
        /// The body is empty in this stub. In Microsoft.Dism, disposing a session closes its native
        /// DISM session handle.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public static class DismApi
    {
        private static bool initialized;

        /// <summary>
        /// The log level is ignored in this stub. Microsoft.Dism passes it to DISM to set how much
        /// goes into its log.
        /// </summary>
        public static void Initialize(DismLogLevel logLevel)
        {
            initialized = true;
        }

        public static void Shutdown()
        {
            initialized = false;
        }

        public static DismSession OpenOnlineSession()
        {
            if (!initialized)
            {
                throw new InvalidOperationException("DismApi.Initialize must be called first.");
            }
            return new DismSession(Environment.GetEnvironmentVariable("DISM_IMAGE_FILE"));
        }

        public static void CloseSession(DismSession session)
        {
            session.Dispose();
        }

        public static DismPackageCollection GetPackages(DismSession session)
        {
            return new DismPackageCollection(session.Load().Root.Elements("package")
                .Select(package => new DismPackage { PackageName = (string)package.Attribute("name") }).ToList());
        }

        public static DismPackageInfo GetPackageInfoByName(DismSession session, string packageName)
        {
            XElement package = session.Load().Root.Elements("package").FirstOrDefault(p => (string)p.Attribute("name") == packageName);
            if (package == null)
            {
                throw new ArgumentException("No package " + packageName + " in the image.");
            }
            return new DismPackageInfo { Features = ToFeatures(package.Elements("feature")) };
        }

        public static DismFeatureCollection GetFeatures(DismSession session)
        {
            return ToFeatures(session.Load().Root.Elements("package").Elements("feature"));
        }

        public static DismFeatureInfo GetFeatureInfo(DismSession session, string featureName)
        {
            XElement feature = FindFeature(session.Load(), featureName);
            return new DismFeatureInfo
            {
                DisplayName = (string)feature.Attribute("displayName"),
                FeatureState = StateOf(feature),
                RestartRequired = ParseOr((string)feature.Attribute("restartRequired"), DismRestartType.No)
            };
        }

        /// <summary>
        /// limitAccess and enableAll are ignored in this stub. In Microsoft.Dism, limitAccess keeps
        /// DISM from contacting Windows Update, and enableAll also enables the feature's parent
        /// features.
        /// </summary>
        public static void EnableFeatureByPackageName(DismSession session, string featureName, string packageName, bool limitAccess, bool enableAll)
        {
            XDocument image = session.Load();
            XElement feature = FindFeature(image, featureName);
            if (!string.IsNullOrEmpty(packageName) && (string)feature.Parent.Attribute("name") != packageName)
            {
                throw new ArgumentException("Feature " + featureName + " is not in package " + packageName + ".");
            }
            feature.SetAttributeValue("state", DismPackageFeatureState.Installed);
            image.Save(session.ImageFile);
        }

        private static XElement FindFeature(XDocument image, string featureName)
        {
            XElement feature = image.Root.Elements("package").Elements("feature").FirstOrDefault(f => (string)f.Attribute("name") == featureName);
            if (feature == null)
            {
                throw new ArgumentException("No feature " + featureName + " in the image.");
            }
            return feature;
        }

        private static DismFeatureCollection ToFeatures(IEnumerable<XElement> features)
        {
            return new DismFeatureCollection(features
                .Select(f => new DismFeature { FeatureName = (string)f.Attribute("name"), State = StateOf(f) }).ToList());
        }

        private static DismPackageFeatureState StateOf(XElement feature)
        {
            return ParseOr((string)feature.Attribute("state"), DismPackageFeatureState.NotPresent);
        }

        private static T ParseOr<T>(string value, T fallback) where T : struct
        {
            T parsed;
            return Enum.TryParse(value, out parsed) ? parsed : fallback;
        }
    }
}
