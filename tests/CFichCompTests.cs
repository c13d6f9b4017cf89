/*
 * Runs CFichComp on sample files in the exemple and fmt folders next to the test assembly. It
 * builds the correspondence table in a new base, then exports medications and compares the
 * exported lines and the log of rejected lines with expected values.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using QUATEVIA.API.PP.UTILS.BD;
using Quatevia.Pmsi.Paprica.Libttficpat;
using Xunit;

namespace Libttficpat.Tests
{
    public class CFichCompTests
    {
        private static readonly string sTabCor = Path.Combine(AppContext.BaseDirectory, "exemple", "corresp.txt");
        private static readonly string sMed = Path.Combine(AppContext.BaseDirectory, "exemple", "medicaments.txt");
        private static readonly string sFmtTabCor = Path.Combine(AppContext.BaseDirectory, "fmt", "tabcor.fmt");
        private static readonly string sFmtMed = Path.Combine(AppContext.BaseDirectory, "fmt", "med.fmt");

        [Fact]
        public void CreerTabCor_dates_et_codes()
        {
            string sCnx = AccesBDTests.NouvelleBase(out string sRep);
            var oFichComp = new CFichComp(sCnx);
            new CFichComp(AccesBDTests.NouvelleBase(out _)); // une autre instance ne change pas la base de oFichComp
            // 0 means the table was built.
            Assert.Equal(0, oFichComp.CreerTabCor(sTabCor, sFmtTabCor, sRep));
            // une date à 7 chiffres complétée, une date invalide au 01/01/2053
            var dtDates = new AccesBD(sCnx).doREQ_SEL_DT("SELECT DATENT FROM NOSEJ_NOSEQ ORDER BY NOSEQ", "DATES");
            // The dates are read back in NOSEQ order. The third row is the invalid date, which is
            // expected to become 01/01/2053.
            Assert.Equal(new object[] { "10/01/2024", "05/02/2024", "01/01/2053", "01/03/2024" }, dtDates.Rows.Cast<DataRow>().Select(r => r[0]));

            // Each failure has its own code: 1 for a missing input file, 2 for a missing format
            // file, 7 for a missing output folder.
            Assert.Equal(1, oFichComp.CreerTabCor(Path.Combine(sRep, "absent.txt"), sFmtTabCor, sRep));
            Assert.Equal(2, oFichComp.CreerTabCor(sTabCor, Path.Combine(sRep, "absent.fmt"), sRep));
            Assert.Equal(7, oFichComp.CreerTabCor(sTabCor, sFmtTabCor, Path.Combine(sRep, "absent")));
        }

        [Fact]
        public void tt_MED_exporte_et_journalise()
        {
            string sCnx = AccesBDTests.NouvelleBase(out string sRep);
            var oFichComp = new CFichComp(sCnx);
            oFichComp.CreerTabCor(sTabCor, sFmtTabCor, sRep);
            // The arguments are FINESS, year and period, followed by the medication file, its
            // format file and the output folder.
            Assert.Equal(0, oFichComp.tt_MED("123456789", "2024", "3", sMed, sFmtMed, sRep));

            // NOSEQ, mois et délai en jours depuis l'entrée (10/01/2024 et 05/02/2024)
            Assert.Equal(new[] {
                "1234567890120240300000000010000019000001  00000000020000012345010005",
                "1234567890120240300000000020000019000002  00000000010000000500030034" },
                File.ReadAllLines(Path.Combine(sRep, "med_pat_exp.txt")));

            // autre FINESS, TYPEPREST 02, NOMBRE décimal, après la période, avant l'entrée, séjour inconnu
            string[] tLog = File.ReadAllLines(Path.Combine(sRep, "med_pat.log.txt"));
            // The first four log lines are skipped. The third field of each remaining line must
            // list the six rejected lines in the order of the cases named above.
            Assert.Equal(new[] { "9000003", "9000004", "9000005", "9000006", "9000007", "9000008" }, tLog.Skip(4).Select(s => s.Split(';')[2]));
        }

        [Fact]
        public void tt_MED_toutes_les_lignes_hors_longueur()
        {
            string sCnx = AccesBDTests.NouvelleBase(out string sRep);
            string sCourt = Path.Combine(sRep, "court.txt");
            File.WriteAllText(sCourt, "trop court\n");
            // -1 is expected when no line of the input passes the length check.
            Assert.Equal(-1, new CFichComp(sCnx).tt_MED("123456789", "2024", "3", sCourt, sFmtMed, sRep));
        }
    }
}
