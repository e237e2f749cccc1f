/*
 * Chooses where tags come from: an online PLC read, or a file whose root element selects the
 * project info reader or the module class reader.
 */
using System.Xml;
using TagSourceLibrary;
using TagSourceLibrary.Data;

namespace TWCatTagProvider
{
	public class TagsSource : TagSourceLibrary.TagsSourceBase
	{
		protected override Tag[] GetTags()
		{
			// IP holds the text "True" for online reading; GetTags reads _config directly, so
			// Config must have been read first.
			if (_config.IP == "True")
			{
				OnlinePLCParser onlinePLC = new OnlinePLCParser();
				return onlinePLC.ReadTags(_config.DriverStation, SourceName, Structures);
			}
			else
			{
				XmlDocument doc = new XmlDocument();
				doc.Load(_config.FullPathSourceFile);
				switch (doc.DocumentElement.Name)
				{
					case "PlcProjectInfo":
						TPYManager manager = new TPYManager(Structures, _config.FullPathSourceFile, SourceName);
						return manager.ReadTags();
					default:
						TMCManager tmcManager = new TMCManager(Structures, _config.FullPathSourceFile, SourceName);
						return tmcManager.ReadTags();
				}
				
			}
		}

		private PLCConfig _config;
		public override ISourceConfig Config { get { return _config ?? (_config = new PLCConfig(ConfigPath, SourceName)); } }
	}
}
