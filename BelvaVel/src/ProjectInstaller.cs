using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

/// <summary>
/// The installer attribute lets installutil find this class.
/// </summary>
[RunInstaller(true)]
public class ProjectInstaller : Installer
{
	private ServiceInstaller serviceInstaller;
	private ServiceProcessInstaller processInstaller;

	public ProjectInstaller()
	{
		// Instantiate installers for process and services.
		processInstaller = new ServiceProcessInstaller();
		serviceInstaller = new ServiceInstaller();

		// The services run under the system account.
		processInstaller.Account = ServiceAccount.LocalSystem;
		// The services are started manually.
		serviceInstaller.StartType = ServiceStartMode.Manual;

		// ServiceName must equal those on ServiceBase derived classes.
		serviceInstaller.ServiceName = "PROSERPINE Service";

		// Add installers to collection. Order is not important.
		Installers.Add(serviceInstaller);
		Installers.Add(processInstaller);
	}
	/// <summary>
	/// After installing, the service key under HKLM\System\CurrentControlSet\Services gets a
	/// Description and an empty Parameters subkey.
	/// </summary>
	public override void Install(IDictionary stateServer)
	{
		// A failure of base.Install propagates; any failure in the registry step is written to
		// the console and not rethrown.
		base.Install(stateServer);
		try {
			Microsoft.Win32.RegistryKey sky, ccs, srv, sub;
			sky = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("System");
			ccs = sky.OpenSubKey("CurrentControlSet");
			srv = ccs.OpenSubKey("Services");
			sub = srv.OpenSubKey(serviceInstaller.ServiceName, true);
			sub.SetValue("Description"
			, "「プロセルピナ」サービス部(メール受信、Private Proxy)。");
			sub.CreateSubKey("Parameters").Close();
			sub.Close(); srv.Close(); ccs.Close(); sky.Close();
		}
		catch(Exception ex)
			// We may have to supply additional information here, considering
			// we don't even know whether the registry settings were properly written!
			{ Console.WriteLine("An exception was thrown during service installation:\n" + ex.ToString()); }
	}
	/// <summary>
	/// Errors from the base uninstall are ignored so that the registry step still runs.
	/// </summary>
	public override void Uninstall(IDictionary stateServer)
	{
		try { base.Uninstall(stateServer); }
		catch { }

		try {
			Microsoft.Win32.RegistryKey sky, ccs, srv, sub;
			sky = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("System");
			ccs = sky.OpenSubKey("CurrentControlSet");
			srv = ccs.OpenSubKey("Services");
			sub = srv.OpenSubKey(serviceInstaller.ServiceName, true);
			if (sub != null) sub.Close();
			srv.Close(); ccs.Close(); sky.Close();
		}
		catch(Exception ex) {
			Console.WriteLine("Exception encountered while uninstalling service:\n" + ex.ToString());
		}
	}

}
