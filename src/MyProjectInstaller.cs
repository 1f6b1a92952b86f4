using System.Configuration.Install;
using System.ServiceProcess;

[System.ComponentModel.RunInstaller(true)]
public class MyProjectInstaller:Installer {
    ServiceInstaller SI;
    ServiceProcessInstaller PI;

    public MyProjectInstaller() {
        // set up the privilege account for when we are actually installed, local system user has decent privilege already.
        PI = new ServiceProcessInstaller();
        SI = new ServiceInstaller();
        // Runs under the LocalSystem account.
        PI.Account = ServiceAccount.LocalSystem;

        // Make sure it loads at startup and has good name strings.
        SI.StartType = ServiceStartMode.Automatic;
        SI.ServiceName = "EldaVio";
        SI.Description = "Secure DNS Server";

        // Both installers must be added, or the service or its account setup is not registered.
        Installers.Add(SI);
        Installers.Add(PI);
    }
}
