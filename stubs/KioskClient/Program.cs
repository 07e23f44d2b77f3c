// Stand-in for the kiosk client module (KioskClient), which lies outside this project.
// With a package, an UpdateProcess folder and a launcher path, it hands the update job over as the client does;
// with no arguments, it prints the job now in the registry, as the restarted client reads it back.
using System;
using System.IO;
using System.Web.Script.Serialization;
using UpdateProcess;

namespace KioskClient
{
    class Program
    {
        static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine(new JavaScriptSerializer().Serialize(RegistryHelper.UpdateJob));
                return;
            }
            string packageName = Path.GetFileName(args[0]);
            File.Copy(args[0], Path.Combine(args[1], packageName), true);
            RegistryHelper.UpdateJob = new UpgradeInfoDataModel { PackageName = packageName, Downloaded = true, ExecuteNow = true };
            RegistryHelper.SetRegistryByKey("KioskLauncher_StartPath", Path.GetFullPath(args[2]), "KioskClientModuleInfo");
        }
    }
}
