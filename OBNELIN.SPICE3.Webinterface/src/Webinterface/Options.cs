using CommandLine;
using CommandLine.Text;
using System.Reflection;
using System.Diagnostics;

namespace OBNELIN.SPICE3.Webinterface
{
	class Options
	{
		[Option('p', "port", DefaultValue = 80, HelpText = "Port Number of the server.")]
		public int PortNumber { get; set; }

		[HelpOption]
		public string GetUsage()
		{
			var assembly = Assembly.GetEntryAssembly(); //get entry assembly of the application
			string version = FileVersionInfo.GetVersionInfo(assembly.Location).FileVersion; // get version number
			object[] ac = assembly.GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false);
			string copyright = ac.Length == 0 ? "" : ((AssemblyCopyrightAttribute)ac[0]).Copyright;
			ac = assembly.GetCustomAttributes(typeof(AssemblyCompanyAttribute), false);
			string company = ac.Length == 0 ? "" : ((AssemblyCompanyAttribute)ac[0]).Company;

			string appname = assembly.GetName().Name;

			var help = new HelpText
			{
				Heading = new HeadingInfo(appname, version),
				Copyright = company + ", " + copyright,
				AdditionalNewLineAfterOption = true,
				AddDashesToOption = true
			};

			help.AddPreOptionsLine("Usage: " + appname + " [options]");
			// Lists the options declared by this instance's Option attributes, such as the port
			// with its help text.
			help.AddOptions(this);
			return help;
		}
	}
}
