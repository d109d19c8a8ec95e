/*
 * Checks that Configuration keeps its settings across Serialize and Deserialize to a temporary
 * file. It also checks that Deserialize falls back to a new Configuration when the file is
 * truncated or missing. Finally it checks that HTMLReport saves a report file that does not hold
 * the plain text, yet loads back unchanged.
 */
using System.Collections.Generic;
using System.IO;
using Szpieg_2;
using Xunit;

namespace Szpieg.Tests
{
    public class ConfigurationTests
    {
        [Fact]
        public void SerializeThenDeserializeKeepsTheSettings()
        {
            string file = Path.GetTempFileName();
            Configuration c = new Configuration();
            c.ConxStrs = new System.Collections.Specialized.StringCollection { "Data Source=127.0.0.1,1433;Initial Catalog=ERP" };
            c.Licence = new System.Collections.Specialized.StringCollection { "LICENCE-TEXT" };
            c.SMTPServ = "smtp.example.com";
            c.SMTPPort = 587;
            // The password is stored in encrypted form, so the read-back value is decrypted before
            // the comparison.
            c.SMTPPasswd = CryptorEngine.Encrypt("tajne", true);
            c.emails = new List<string> { "a@example.com", "b@example.com" };
            c.TIME = 600;
            c.Styl.StyleRowUpdate = "bgcolor=\"yellow\"";

            Configuration.Serialize(file, c);
            Configuration r = Configuration.Deserialize(file);

            Assert.Equal(c.ConxStrs[0], r.ConxStrs[0]);
            Assert.Equal("LICENCE-TEXT", r.Licence[0]);
            Assert.Equal("smtp.example.com", r.SMTPServ);
            Assert.Equal(587, r.SMTPPort);
            Assert.Equal("tajne", CryptorEngine.Decrypt(r.SMTPPasswd, true));
            Assert.Equal(new[] { "a@example.com", "b@example.com" }, r.emails);
            Assert.Equal(600, r.TIME);
            Assert.Equal("bgcolor=\"yellow\"", r.Styl.StyleRowUpdate);
            File.Delete(file);
        }

        [Fact]
        public void DeserializeOfAMissingOrBrokenFileGivesANewConfiguration()
        {
            string file = Path.GetTempFileName();
            // The XML is cut off inside an element, so it cannot be parsed.
            File.WriteAllText(file, "<Configuration><ConxStrs>");

            foreach (Configuration c in new[] { Configuration.Deserialize(file), Configuration.Deserialize(file + ".missing") })
            {
                // Both cases yield defaults: no connection strings, but a Styl object that is
                // already created.
                Assert.Null(c.ConxStrs);
                Assert.NotNull(c.Styl);
            }
            File.Delete(file);
        }
    }

    public class ReportFileTests
    {
        [Fact]
        public void SavedReportIsEncryptedAndLoadsBack()
        {
            string file = Path.GetTempFileName();
            // The non-ASCII letters check that the text encoding survives the round trip.
            string html = "<html><body><p>Zmiany: zażółć gęślą jaźń</p></body></html>";

            HTMLReport.SaveReport(html, file);

            Assert.DoesNotContain("Zmiany", File.ReadAllText(file));
            Assert.Equal(html, HTMLReport.LoadReport(file));
            // An empty path loads as an empty string rather than throwing.
            Assert.Equal("", HTMLReport.LoadReport(""));
            File.Delete(file);
        }
    }
}
