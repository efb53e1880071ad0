/*
 * Installs or uninstalls the installer components in an executable through
 * ManagedInstallerClass.InstallHelper, passing "/u" first to uninstall; each method returns false
 * on any exception, true otherwise.
 */
namespace Win_Elite_App.Utilities {
    public static class SelfInstaller {

        public static bool InstallMyService(string exePath) {
            try {
                System.Configuration.Install.ManagedInstallerClass.InstallHelper(new string[] {exePath});
            } catch {
                return false;
            }
            return true;
        }

        public static bool UninstallMyService(string exePath) {
            try {
                System.Configuration.Install.ManagedInstallerClass.InstallHelper(new string[] { "/u", exePath });
            } catch {
                return false;
            }
            return true;
        }
    }
}
