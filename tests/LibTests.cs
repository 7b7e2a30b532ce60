/*
 * Tests the helpers behind the engine's logging and XSL transforms: the trace listener's line
 * format, the size-limited file stream's rollover, the logger the engine constructor installs, and
 * the XSL transform with and without its cache flag. The assembly attribute makes every test here
 * and in the other test class run one at a time, since they share the database tables and the
 * process-wide Trace output.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Rentania.XMLengine.Lib;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Rentania.XMLengine.Tests
{
  public class LibTests
  {
    static string TempPath(string name)
    {
      // A new directory on each call keeps the numbered rollover files of one test away from those
      // of another or of an earlier run.
      string dir = Path.Combine(Path.GetTempPath(), "xmlengine-tests-" + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(dir);
      return Path.Combine(dir, name);
    }

    static string ReadShared(string path)
    {
      // FileShare.ReadWrite is needed because the logger still holds the file open for writing,
      // and a reader asking for read-only sharing would be refused.
      using (StreamReader reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
      {
        return reader.ReadToEnd();
      }
    }

    static void Write(Stream stream, string text)
    {
      // ASCII gives one byte per character, so the string lengths below are the byte counts the
      // length limit works on.
      byte[] bytes = Encoding.ASCII.GetBytes(text);
      stream.Write(bytes, 0, bytes.Length);
    }

    [Fact]
    public void TraceListenerWritesTimeCallerAndCategory()
    {
      string path = TempPath("trace.log");
      Lib.TraceListener listener = new Lib.TraceListener(path);
      listener.WriteLine("plain message");
      listener.WriteLine("bad thing", "Error");
      listener.Close();
      string[] lines = File.ReadAllLines(path);
      // Each line should be the time, the calling class and method, and the text, split by " | ";
      // a category comes before the message as "Error: ".
      string caller = " | Rentania.XMLengine.Tests.LibTests.TraceListenerWritesTimeCallerAndCategory | ";
      Assert.Equal(2, lines.Length);
      Assert.EndsWith(caller + "plain message", lines[0]);
      Assert.EndsWith(caller + "Error: bad thing", lines[1]);
      // DateTime.Parse throws if the text before the first separator is not a time, which fails
      // the test.
      DateTime.Parse(lines[1].Substring(0, lines[1].IndexOf(" | ")));
    }

    [Fact]
    public void FileStreamerRollsOverAndKeepsTheFileCount()
    {
      string path = TempPath("split.log");
      // Limit 10 bytes, 3 files, split on: the 25 bytes fill abcdefghij and klmnopqrst, and each
      // full file rolls over; uvwxy stays. The next write puts 01234 into the 5 free bytes, rolls
      // over, and 56789 starts a new file, while the oldest file (abcdefghij) is deleted.
      using (FileStreamer stream = new FileStreamer(path, 10, 3, FileMode.OpenOrCreate))
      {
        stream.CanSplitData = true;
        Write(stream, "abcdefghijklmnopqrstuvwxy");
        Write(stream, "0123456789");
      }
      Assert.Equal("56789", File.ReadAllText(path));
      Assert.Equal("uvwxy01234", File.ReadAllText(path + ".1"));
      Assert.Equal("klmnopqrst", File.ReadAllText(path + ".2"));
      Assert.False(File.Exists(path + ".3"));

      path = TempPath("whole.log");
      using (FileStreamer stream = new FileStreamer(path, 10, 3, FileMode.OpenOrCreate))
      {
        Write(stream, "abcdef");
      }
      // Reopening appends, so gh fits after abcdef. With splitting off, ijkl (4 bytes, 2 free)
      // rolls over whole. The 12-byte write rolls over again and then goes whole into the empty
      // file, past the 10-byte limit.
      using (FileStreamer stream = new FileStreamer(path, 10, 3, FileMode.OpenOrCreate))
      {
        Write(stream, "gh");
        Write(stream, "ijkl");
        Write(stream, "0123456789AB");
      }
      Assert.Equal("0123456789AB", File.ReadAllText(path));
      Assert.Equal("ijkl", File.ReadAllText(path + ".1"));
      Assert.Equal("abcdefgh", File.ReadAllText(path + ".2"));
    }

    [Fact]
    public void EngineInstallsTheLogger()
    {
      new XMLengine.XMLengine("mapping.xml", "spdef.xml");
      string marker = Guid.NewGuid().ToString();
      Trace.WriteLine(marker);
      // Flush pushes buffered trace text to disk before the file is read.
      Trace.Flush();
      Assert.Contains(marker, ReadShared(Logger.GetLogFileName()));
    }

    [Fact]
    public void TransformXmlWithAndWithoutCache()
    {
      string xslPath = TempPath("names.xsl");
      File.WriteAllText(xslPath,
        "<xsl:stylesheet version='1.0' xmlns:xsl='http://www.w3.org/1999/XSL/Transform'>" +
        "<xsl:template match='/'><names title='Gäste'><xsl:for-each select='//Guest'><n><xsl:value-of select='@Name'/></n>" +
        "</xsl:for-each></names></xsl:template></xsl:stylesheet>");
      XmlHelper xml = new XmlHelper();
      xml.LoadXml("<Booking><Guest Name='Zoë'/><Guest Name='Bob'/></Booking>");
      // The umlauts in the stylesheet and the data check that non-ASCII text comes through the
      // transform unchanged; the pattern is anchored only at the start.
      string plain = xml.transformXml(xslPath);
      Assert.Matches(@"^<names title=""Gäste"">\s*<n>Zoë</n>\s*<n>Bob</n>\s*</names>", plain);
      // Two calls with the flag on check that the first and the repeated call both match the plain
      // transform.
      Assert.Equal(plain, xml.transformXml(xslPath, true));
      Assert.Equal(plain, xml.transformXml(xslPath, true));
    }
  }
}
