/*
 * Runs any2ansi on small files in a temporary folder. It checks the conversion to one byte per
 * character, the removal of blank lines, the rejection of lines by length, and the non-zero result
 * for a missing input.
 */
using System.IO;
using System.Text;
using QUATEVIA.API.PP.UTILS;
using Xunit;

namespace Libttficpat.Tests
{
    public class Any2ansiTests
    {
        [Fact]
        public void any2ansi_convertit_nettoie_et_rejette()
        {
            string sRep = Directory.CreateTempSubdirectory("libttficpat").FullName;
            string sEnt = Path.Combine(sRep, "ent.txt"), sSor = Path.Combine(sRep, "sor.txt"), sLog = Path.Combine(sRep, "log.txt");
            long lNbLigTot = 0, lNbLigRej = 0, lNbLigNett = 0;

            File.WriteAllText(sEnt, "Hélène\n  \ncourt\nÉloïse\n", new UTF8Encoding(false));
            Assert.Equal(0, new Any2ansi().any2ansi(sEnt, sSor, sLog, true, 6, 6, ref lNbLigTot, ref lNbLigRej, ref lNbLigNett));
            Assert.Equal(Encoding.Latin1.GetBytes("Hélène\nÉloïse\n"), File.ReadAllBytes(sSor));
            Assert.Equal((4L, 1L, 1L), (lNbLigTot, lNbLigRej, lNbLigNett));
            Assert.StartsWith("Ligne 3 ", File.ReadAllText(sLog));

            // Sans BOM et hors UTF-8 : lu en ANSI
            File.WriteAllBytes(sEnt, Encoding.Latin1.GetBytes("Hélène\n"));
            // The counters are passed by ref and not reset, so this call adds to them. This part
            // only checks the output bytes.
            Assert.Equal(0, new Any2ansi().any2ansi(sEnt, sSor, sLog, true, 6, 6, ref lNbLigTot, ref lNbLigRej, ref lNbLigNett));
            Assert.Equal(Encoding.Latin1.GetBytes("Hélène\n"), File.ReadAllBytes(sSor));

            // An input that does not exist falls into the outer catch, which returns 1.
            Assert.NotEqual(0, new Any2ansi().any2ansi(Path.Combine(sRep, "absent.txt"), sSor, sLog, true, 6, 6, ref lNbLigTot, ref lNbLigRej, ref lNbLigNett));
        }
    }
}
