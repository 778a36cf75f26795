// The library's short example: uses AlbeRo.LumenX.Utilities as a caller would.
//   ini FILE SECTION...   parses FILE and prints the counts and the properties of each named section
using AlbeRo.LumenX.Utilities.Parsers;

if (args.Length < 2 || args[0] != "ini")
{
    Console.Error.WriteLine("usage: LibraryExample ini FILE SECTION...");
    return 2;
}

using (FileStream file = File.OpenRead(args[1]))
{
    var ini = new IniParser(file);
    Console.WriteLine($"{ini.SectionCount} sections, {ini.PropertyCount} properties");
    foreach (string section in args.Skip(2))
    {
        Console.WriteLine($"[{section}]");
        foreach (var property in ini[section])
            Console.WriteLine($"{property.Key} = {property.Value}");
    }
}
return 0;
