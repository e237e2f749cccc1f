using System;
using System.Collections.Generic;
using TagSourceLibrary.Data;
using TWCatTagProvider;

// Does what the host program does: loads the plug-in, names its config and source, reads the
// source and prints the tags and structure layouts it gives.
if (args.Length != 2)
{
    Console.Error.WriteLine("usage: example <config file> <source name>");
    return 2;
}

TagsSource source = new TagsSource { ConfigPath = args[0], SourceName = args[1] };
Tag[] tags = source.ReadTags();
if (tags == null)
{
    Console.WriteLine("The source gave no tags (null).");
    return 1;
}

foreach (Tag tag in tags)
    Console.WriteLine(string.Join("\t", tag.SourceName, tag.Type, tag.Size, tag.BrowseName, tag.TargetName, tag.StructureName, tag.CommUrl));

foreach (KeyValuePair<string, Structure> structure in source.Structures)
{
    Console.WriteLine("Structure " + structure.Key);
    foreach (Member member in structure.Value.Members)
        Console.WriteLine(string.Join("\t", "", member.Name, member.Type, member.CommUrl));
}
return 0;
