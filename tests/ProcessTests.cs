/*
 * Runs the engine's Process against a PostgreSQL database and checks the stored rows with the psql
 * command-line client. Each test starts from empty tables, saves the example document or a changed
 * copy, and compares query output. Further tests cover rollback and mailing of a refused save,
 * validation of parameters before saving, transactions in the data-access base class, and the
 * errors the definition parsers raise.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml;
using Rentania.XMLengine.XMLengine;
using Xunit;

namespace Rentania.XMLengine.Tests
{
  /// <summary>
  /// Runs XMLengine.Process against the SQL Server stand-in and PostgreSQL that stubs/start.sh
  /// brings up, with the example's mapping, definitions and source document.
  /// </summary>
  public class ProcessTests
  {
    static readonly string Example = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "example");
    /// <summary>
    /// Mails arrive as files in the "new" subfolder of MAILDIR, or of a default folder when the
    /// variable is unset.
    /// </summary>
    static readonly string Maildir = Path.Combine(Environment.GetEnvironmentVariable("MAILDIR") ?? "/tmp/xmlengine-mail", "new");
    readonly string source = File.ReadAllText(Path.Combine(Example, "source.xml"));

    public ProcessTests()
    {
      // RESTART IDENTITY resets the generated ids, so every test sees ids from 1 and the ORDER BY
      // guest_id below is predictable.
      Query("TRUNCATE guest, booking, customer_log, customer, address RESTART IDENTITY");
    }

    static string Query(string sql)
    {
      // -At prints rows without headers or alignment, with columns joined by '|' as in the
      // expected strings; the SQL is wrapped in double quotes, so it must not contain any itself.
      ProcessStartInfo info = new ProcessStartInfo("psql", "-h localhost -U xmlengine -d xmlengine -At -c \"" + sql + "\"");
      info.UseShellExecute = false;
      info.RedirectStandardOutput = true;
      info.EnvironmentVariables["PGPASSWORD"] = "xmlengine";
      using (Process psql = Process.Start(info))
      {
        // Reading all output before WaitForExit keeps psql from blocking on a full pipe, and the
        // exit-code check turns failing SQL into a failing test.
        string output = psql.StandardOutput.ReadToEnd();
        psql.WaitForExit();
        Assert.Equal(0, psql.ExitCode);
        return output.Trim();
      }
    }

    static void Save(string xml)
    {
      new XMLengine.XMLengine(Path.Combine(Example, "mapping.xml"), Path.Combine(Example, "spdef.xml")).Process(xml);
    }

    [Fact]
    public void ExampleDocumentIsSaved()
    {
      Save(source);
      // One customer and address per document; the first booking has two guests and the second
      // one; an empty field between pipes is a NULL note.
      Assert.Equal("trialon Family|trialon@example.com|2024-03-01 00:00:00|trialrbour Road|trialmouth",
        Query("SELECT customer_name, email, since, street, city FROM customer JOIN address USING (address_id)"));
      Assert.Equal(
        "trialde Cottage|2024-07-01 00:00:00|7|845.5000||trial Johnson|41\n" +
        "trialde Cottage|2024-07-01 00:00:00|7|845.5000||trial Johnson|12\n" +
        "trialain Lodge|2024-12-20 00:00:00|3|610.0000|trialarrival|trial Johnson|39",
        Query("SELECT property, start_date, nights, price, note, guest_name, age FROM booking" +
          " JOIN customer USING (customer_id) JOIN guest USING (booking_id) ORDER BY guest_id"));
      Assert.Equal("web", Query("SELECT channel FROM customer_log JOIN customer USING (customer_id)"));
    }

    [Fact]
    public void EachEngineReadsItsOwnMappingAndDefinitions()
    {
      // After a full save gives 1 customer and 1 address, an engine built from a mapping that
      // covers only the address adds a second address and no customer, so counts 1|2 show it used
      // its own files.
      Save(source);
      string dir = Path.GetTempPath();
      string mapping = Path.Combine(dir, "address-mapping.xml"), spdef = Path.Combine(dir, "address-spdef.xml");
      File.WriteAllText(mapping, "<Mapping><Address xpath='Rentals/Customer/Address' spnode='OnlyAddress' /></Mapping>");
      File.WriteAllText(spdef, "<SP><OnlyAddress sp='save_address'><address_id source='sp' dbtype='int' />" +
        "<street xpath='@Street' dbtype='varchar' /><city xpath='@City' dbtype='varchar' /></OnlyAddress></SP>");
      new XMLengine.XMLengine(mapping, spdef).Process(source);
      Assert.Equal("1|2", Query("SELECT (SELECT count(*) FROM customer), (SELECT count(*) FROM address)"));
    }

    [Fact]
    public void RefusedValueRollsBackAndMailsTheError()
    {
      string[] before = Directory.GetFiles(Maildir);
      Exception error = Assert.ThrowsAny<Exception>(() => Save(source.Replace("Nights=\"3\"", "Nights=\"0\"")));
      Assert.Contains("A booking of 0 nights for trialain Lodge is refused.", error.Message);
      // All counts at 0 show that rows saved earlier in the same document were undone along with
      // the refused booking.
      Assert.Equal("0|0|0", Query("SELECT (SELECT count(*) FROM customer), (SELECT count(*) FROM address), (SELECT count(*) FROM booking)"));

      // Comparing with the files present before the save picks out exactly the mail this error
      // produced.
      string[] mails = Directory.GetFiles(Maildir).Except(before).ToArray();
      Assert.Single(mails);
      string mail = File.ReadAllText(mails[0]);
      Assert.Contains("To: <tests@example.com>", mail);
      Assert.Contains("Subject: XMLengine save error", mail);
      Assert.Contains("while saving.", mail);
      Assert.Contains("A booking of 0 nights for trialain Lodge is refused.", mail);
    }

    [Fact]
    public void EmptyNonNullableParameterStopsBeforeSaving()
    {
      Exception error = Assert.ThrowsAny<Exception>(() => Save(source.Replace("Name=\"Bobby Johnson\"", "Name=\"\"")));
      Assert.Equal("Parameter guest_name (non-nullable) is empty.", error.Message);
      // A count of 0 shows the empty value was caught before anything reached the database.
      Assert.Equal("0", Query("SELECT count(*) FROM customer"));
    }

    class SqlAccess : Lib.DABaseSql
    {
      /// <summary>
      /// The second argument, passed as "0" or "1", decides whether this instance works in a
      /// transaction.
      /// </summary>
      public SqlAccess(string supportTransaction) : base(ConfigurationManager.AppSettings["ConnectString"], supportTransaction) {}

      public void SaveAddress(string street)
      {
        ExecuteNonQuery("save_address", new SqlParameter[] { CreateParam("@address_id", SqlDbType.Int, ParameterDirection.Output),
          CreateParam("@street", SqlDbType.VarChar, street), CreateParam("@city", SqlDbType.VarChar, null) });
      }
    }

    [Fact]
    public void TransactionsArePerInstanceAndDisposeEndsThem()
    {
      // A non-transactional instance is made and disposed first; the transactional one after it
      // must still roll back on its own.
      new SqlAccess("0").Dispose();
      SqlAccess access = new SqlAccess("1");
      access.SaveAddress("Harbour Road");
      access.Rollback();
      access.Disconnect();
      Assert.Equal("0", Query("SELECT count(*) FROM address"));

      using (access = new SqlAccess("1"))
      {
        access.SaveAddress("Harbour Road");
      }
      // No session left idle in transaction shows that Dispose ends the open transaction even
      // without a commit or rollback.
      Assert.Equal("0", Query("SELECT count(*) FROM pg_stat_activity WHERE usename = 'xmlengine' AND state = 'idle in transaction'"));
    }

    static XmlNode Element(string xml)
    {
      XmlDocument doc = new XmlDocument();
      doc.LoadXml(xml);
      return doc.DocumentElement;
    }

    [Theory]
    [InlineData("<p xpath='@A' dbtype='blob' />", "Attribute DBType blob is invalid.")]
    [InlineData("<p xpath='@A' nullable='yes' />", "invalid value for attribue nullable")]
    [InlineData("<p source='file' />", "has invalid 'source' attribute")]
    [InlineData("<p source='child' node='Address' />", "attributes node and param must be defined")]
    public void ParameterDefinitionsAreChecked(string xml, string message)
    {
      // Contains allows these messages to be parts of longer ones, while the procedure test below
      // needs exact text.
      Assert.Contains(message, Assert.ThrowsAny<Exception>(() => new SPArg().Build(Element(xml))).Message);
    }

    [Theory]
    [InlineData("<Save />", "Attribute 'sp' is missing for Save")]
    [InlineData("<Save sp='' />", "Attribute 'sp' has missing value for Save")]
    public void ProcedureDefinitionsNeedAnSpName(string xml, string message)
    {
      Assert.Equal(message, Assert.ThrowsAny<Exception>(() => new SProc().Build(Element(xml))).Message);
    }
  }
}
