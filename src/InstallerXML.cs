using System;
using System.Collections;
using System.ComponentModel;
using System.IO; 
using System.Reflection; 
using System.Configuration.Install;

namespace VALREREL.NORTETIX
{
	/// <summary>
	/// Deletes the configuration file on uninstall and rollback.
	/// </summary>
	[RunInstaller (true)]
	public class InstallerXML : System.Configuration.Install.Installer
	{
		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public InstallerXML()
		{
			// This call is required by the Designer.
			InitializeComponent();
		}

		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
		}
		#endregion

		public override void Uninstall(IDictionary savedState)
		{
			// The base uninstall runs first; the file is deleted only if it returns without
			// throwing.
			base.Uninstall (savedState); 
			deleteCfgFile();
		}

		public override void Rollback(IDictionary savedState)
		{
			base.Rollback (savedState); 
			deleteCfgFile();
		}

		private void deleteCfgFile()
		{
			Assembly a = Assembly.GetExecutingAssembly();
			string loc = a.Location; 
			// Keeps the directory part of the assembly path, including its trailing backslash, and
			// appends the file name, so the settings file is looked for beside the installer
			// assembly.
			loc = loc.Substring(0,loc.LastIndexOf('\\') + 1) + @"nortetix.config";  
			FileInfo f = new FileInfo(loc);
			// Deletion is skipped when the file is absent, so uninstall and rollback succeed
			// without it.
			if (f.Exists)
			{
				f.Delete();
			}
		}
	}
}; 
