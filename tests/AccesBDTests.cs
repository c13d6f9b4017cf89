/*
 * Checks the AccesBD database calls against a new base in a temporary folder. It covers action
 * queries, scalar queries, reads into a DataSet or a DataTable, and the import of a delimited text
 * file described by schema.ini. The helper NouvelleBase is also used by CFichCompTests.
 */
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using QUATEVIA.API.PP.UTILS.BD;
using Xunit;

namespace Libttficpat.Tests
{
    public class AccesBDTests
    {
        /// <summary>
        /// Une base neuve dans un dossier temporaire
        /// </summary>
        internal static string NouvelleBase(out string sRep)
        {
            sRep = Directory.CreateTempSubdirectory("libttficpat").FullName;
            return "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + Path.Combine(sRep, "base.mdb");
        }

        [Fact]
        public void doREQ_ACT_et_doREQ_SEL()
        {
            var oBD = new AccesBD(NouvelleBase(out _));
            Assert.True(oBD.doREQ_ACT("CREATE TABLE T (A TEXT(5), B INTEGER)"));
            Assert.True(oBD.doREQ_ACT("INSERT INTO T VALUES ('x', 7)"));
            new AccesBD(NouvelleBase(out _)); // une autre instance ne change pas la base de oBD
            // A failing action query is expected to give false rather than throw.
            Assert.False(oBD.doREQ_ACT("INSERT INTO INCONNUE VALUES (1)"));
            Assert.Equal(7L, oBD.doREQ_SEL("SELECT B FROM T"));
            // A failing select is expected to give null.
            Assert.Null(oBD.doREQ_SEL("SELECT B FROM INCONNUE"));
        }

        [Fact]
        public void doREQ_SEL_DS_et_DT()
        {
            var oBD = new AccesBD(NouvelleBase(out _));
            oBD.doREQ_ACT("CREATE TABLE T (A TEXT(5))");
            oBD.doREQ_ACT("INSERT INTO T VALUES ('y')");
            oBD.doREQ_ACT("INSERT INTO T VALUES ('x')");
            var dsResultat = oBD.doREQ_SEL_DS("SELECT A FROM T ORDER BY A", "DATA_T");
            // The rows come back as x then y although y was inserted first, which shows that ORDER
            // BY is applied.
            Assert.Equal(new object[] { "x", "y" }, dsResultat.Tables["DATA_T"].Rows.Cast<DataRow>().Select(r => r["A"]));
            var dtResultat = oBD.doREQ_SEL_DT("SELECT * FROM T", "DATA_T");
            Assert.Equal("DATA_T", dtResultat.TableName);
            Assert.Equal(2, dtResultat.Rows.Count);
        }

        [Fact]
        public void ImporterFichier()
        {
            var oBD = new AccesBD(NouvelleBase(out string sRep));
            string sFichier = Path.Combine(sRep, "data.txt");
            // The section name must match the data file's name. ColNameHeader=False keeps the
            // first line as data, and Col1 and Col2 name the two columns.
            File.WriteAllText(Path.Combine(sRep, "schema.ini"), "[data.txt]\r\nColNameHeader=False\r\nFormat=Delimited(;)\r\nCol1=NOM Text\r\nCol2=DATENT Text\r\n");
            // Latin1 writes é as a single byte. The second line has an empty DATENT, which must be
            // imported as null (checked below).
            File.WriteAllText(sFichier, "Hélène;05022024\nMartin;\n", Encoding.Latin1);

            Assert.True(oBD.ImporterFichier(sFichier, "DATA", 1));
            // Trace of DATENT 05022024: LEFT$ with 2 gives 05, MID$ from 3 for 2 gives 02, and
            // RIGHT$ with 4 gives 2024. Joined with + this gives 05/02/2024.
            Assert.Equal("Hélène+05/02/2024", oBD.doREQ_SEL("SELECT NOM + '+' + LEFT$(DATENT,2) + '/' + MID$(DATENT,3,2) + '/' + RIGHT$(DATENT,4) FROM DATA WHERE NOM='Hélène'"));
            Assert.Equal(1L, oBD.doREQ_SEL("SELECT COUNT(*) FROM DATA WHERE DATENT IS NULL"));

            // A second import in mode 2 leaves two rows, not four, so it does not append to the
            // existing DATA table. Mode 3 is expected to fail.
            Assert.True(oBD.ImporterFichier(sFichier, "DATA", 2));
            Assert.Equal(2L, oBD.doREQ_SEL("SELECT COUNT(*) FROM DATA"));
            Assert.False(oBD.ImporterFichier(sFichier, "DATA", 3));
        }
    }
}
