using System;
using System.Linq;
using System.Xml;
using TagSourceLibrary;

namespace TWCatTagProvider
{
	/// <summary>
	/// The settings of one source: the attributes of the Source element of that name in the
	/// config file, e.g. &lt;Source Name="Tpy" IP="False" DriverStation="" FullPathSourceFile="a.tpy"/&gt;.
	/// </summary>
	class PLCConfig : ISourceConfig
	{
		public PLCConfig(string configPath, string sourceName)
		{
			XmlDocument doc = new XmlDocument();
			doc.Load(configPath);
			XmlElement source = doc.GetElementsByTagName("Source").Cast<XmlElement>().FirstOrDefault(e => e.GetAttribute("Name") == sourceName);
			if (source == null)
				throw new ArgumentException("No source " + sourceName + " in " + configPath);
			IP = source.GetAttribute("IP");
			DriverStation = source.GetAttribute("DriverStation");
			FullPathSourceFile = source.GetAttribute("FullPathSourceFile");
		}

		public string IP { get; private set; }
		public string DriverStation { get; private set; }
		public string FullPathSourceFile { get; private set; }
	}
}
