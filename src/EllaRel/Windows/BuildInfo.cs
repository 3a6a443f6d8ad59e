/*
 * Holds fixed version and server constants for the controller build and assembles the multi-line
 * About text from them.
 */
namespace EllaRel.Windows
{
    internal static class BuildInfo
    {
        public const string AssemblyVersion = "1.0.16.0";
        public const string Version = "1.0.16";
        public const string ServerOrigin = "https://connect.brasalor-it.com";

        public static readonly bool ManagedServer = true;
        public static readonly bool MicrosoftStore = false;

        public static string AboutText
        {
            get
            {
                // MicrosoftStore is false, so the store suffix is an empty string and the text
                // always shows the Stable channel.
                return "Connect for Windows\nVersion: " + Version + "\nBuild: " + AssemblyVersion + "\nChannel: Stable"
                    + (MicrosoftStore ? " · Microsoft Store" : "")
                    + "\nServer: " + ServerOrigin + "\nLanguage: English\n\nBrasaLor · Remote access for authorized computers.\nThis is the controller version, not the remote Agent version.";
            }
        }
    }
}
