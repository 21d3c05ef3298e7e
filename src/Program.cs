/*
 * Chooses a command from the argument count and first word. A lone path is converted to
 * condition/action XML on standard output. "print" and "table" parse the file and either dump it
 * to the console or write it to an XML file. Every failure writes its reason to standard error and
 * returns 1.
 */
using System;

namespace MetToXML
{
    class Program
    {
        internal static int Main(string[] args)
        {
            if (args.Length == 1)
            {
                Converter converter = new Converter(args[0]);
                if (!converter.Convert())
                {
                    Console.Error.WriteLine(converter.LastError);
                    return 1;
                }

                Console.WriteLine(converter.XML);
                return 0;
            }

            // Parse must succeed before Print or ToXML is called; a wrong count, such as table
            // with no output path, falls through to usage.
            if ((args.Length == 2 && args[0] == "print") || (args.Length == 3 && args[0] == "table"))
            {
                MetParser.Parser parser = new MetParser.Parser(args[1]);
                if (!parser.Parse())
                {
                    Console.Error.WriteLine(parser.LastError);
                    return 1;
                }

                if (args[0] == "print")
                    parser.Print();
                else
                    parser.ToXML(args[2]);
                return 0;
            }

            Console.Error.WriteLine("Usage: MetToXML <file.met> | MetToXML print <file.met> | MetToXML table <file.met> <out.xml>");
            return 1;
        }
    }
}
