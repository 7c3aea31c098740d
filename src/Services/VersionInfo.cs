using System.Reflection;

namespace MediaInfoViewer.Services
{
    /// <summary>
    /// Reads the build's informational version once into Current, dropping any metadata after '+'
    /// and falling back to "0.0".
    /// </summary>
    public sealed class VersionInfo
    {
        public const string FallbackVersion = "0.0";
        public string Version { get; private set; }

        public static VersionInfo LoadFrom(Assembly assembly)
        {
            var attr = assembly == null ? null :
                assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
            string raw = attr == null ? null : attr.InformationalVersion;
            if (!string.IsNullOrWhiteSpace(raw))
            {
                int plus = raw.IndexOf('+');
                // E.g. "1.4.2+abc123" gives "1.4.2". "+abc123" leaves an empty core and falls
                // through to the fallback.
                string core = (plus >= 0 ? raw.Substring(0, plus) : raw).Trim();
                if (core.Length > 0) return new VersionInfo(core);
            }
            return new VersionInfo(FallbackVersion);
        }

        private VersionInfo(string version) { Version = version; }
        public static VersionInfo Current { get; } = VersionInfo.LoadFrom(typeof(VersionInfo).Assembly);
    }
}
