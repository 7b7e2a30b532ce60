using System;
using System.IO;

namespace Rentania.XMLengine.Example
{
  /// <summary>
  /// Saves a source XML document into the database: Example [source.xml [mapping.xml spdef.xml]].
  /// Without arguments it takes the example's own files.
  /// </summary>
  class Program
  {
    static int Main(string[] args)
    {
      string dir = AppDomain.CurrentDomain.BaseDirectory;
      string source = args.Length > 0 ? args[0] : Path.Combine(dir, "source.xml");
      string mapping = args.Length > 2 ? args[1] : Path.Combine(dir, "mapping.xml");
      string spdef = args.Length > 2 ? args[2] : Path.Combine(dir, "spdef.xml");
      try{
        new XMLengine.XMLengine(mapping, spdef).Process(File.ReadAllText(source));
        Console.WriteLine("Saved " + source + " through " + mapping);
        return 0;
      } catch(Exception e){
        Console.WriteLine("Error: " + e.Message);
        return 1;
      }
    }
  }
}
