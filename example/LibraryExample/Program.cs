// The library's short example: uses AlbeRo.LumenX.Utilities as a caller would.
//   ini FILE SECTION...          parses FILE and prints the counts and the properties of each named section
//   keys FOLDER                  writes sample key and certificate files (PEM, DER, PKCS#12 with password "sample")
//   wrap                         wraps an AES, an EC (SEC1 and PKCS#8) and an RSA key and reads each back
//   convert FILE KIND [PASSWORD] checks a key or certificate file before import; KIND is aes, ec-private,
//                                ec-public, rsa-private, rsa-public or cert; a password reads FILE as PKCS#12
//   hsm FOLDER                   makes FOLDER a SentriX system on a new SoftHSM2 token and runs the HSM jobs there
//                                (needs LD_LIBRARY_PATH=. so that the module the HSM class lays in FOLDER is found)
using AlbeRo.LumenX.Utilities.Parsers;
using LibraryExample;

switch (args.FirstOrDefault())
{
    case "ini" when args.Length >= 2:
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
    case "keys" when args.Length == 2:
        KeyJobs.WriteSamples(args[1], "sample");
        Console.WriteLine($"sample keys and certificates written to {args[1]}");
        return 0;
    case "wrap":
        KeyJobs.Wrap(Console.Out);
        return 0;
    case "convert" when args.Length is 3 or 4:
        try
        {
            byte[] converted = KeyJobs.Verify(File.ReadAllBytes(args[1]), args[2], args.ElementAtOrDefault(3));
            Console.WriteLine($"accepted as {args[2]}: {converted.Length} bytes to import: {Convert.ToHexString(converted)}");
            return 0;
        }
        catch (Exception e)
        {
            Console.WriteLine($"refused: {e.Message}");
            return 1;
        }
    case "hsm" when args.Length == 2:
        Directory.CreateDirectory(args[1]);
        Directory.SetCurrentDirectory(args[1]);
        HsmJobs.Run(Console.Out);
        return 0;
    default:
        Console.Error.WriteLine("usage: LibraryExample ini FILE SECTION... | keys FOLDER | wrap | convert FILE KIND [PASSWORD] | hsm FOLDER");
        return 2;
}
