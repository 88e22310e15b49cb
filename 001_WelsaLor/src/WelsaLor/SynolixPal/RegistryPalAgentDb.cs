using Atlas.PalEngine;

namespace WelsaLor.SynolixPal
{
    /// <summary>
    /// The packages installed on each device, in the registry under
    /// HKEY_CURRENT_USER\Software\Pellaren\SynolixPal\&lt;device id&gt;: one value per package,
    /// "a.b.c.d" or "a.b.c.d variant". (Mono keeps the registry in files under ~/.mono/registry.)
    /// </summary>
    internal class RegistryPalAgentDb : IPalAgentDatabase
    {
        private const string KeyName = "SynolixPal";

        public PalPackageDbInfo GetInstalledVersion(string deviceId, string packageName)
        {
            string value = Utilities.Registry.GetValue(KeyName + "\\" + deviceId, packageName) ?? "";
            string[] parts = value.Split(new char[] { ' ' }, 2);
            PalPackageVersion version;
            if (!PalPackageManifestParser.TryParseVersion(parts[0], out version))
                return new PalPackageDbInfo(default(PalPackageVersion), "");
            return new PalPackageDbInfo(version, parts.Length > 1 ? parts[1] : "");
        }

        public void OnPackageWritten(string deviceId, string packageName, PalPackageDbInfo info)
        {
            string value = info.Version.ToString();
            if (info.Variant != "")
                value += " " + info.Variant;
            Utilities.Registry.SetValue(KeyName + "\\" + deviceId, packageName, value);
        }

        public void OnDeviceWiped(string deviceId)
        {
            Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"Software\Pellaren\" + KeyName + "\\" + deviceId, false);
        }
    }
}
