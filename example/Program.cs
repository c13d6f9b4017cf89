using System;
using System.IO;
using Quatevia.Pmsi.Paprica.Libttficpat;

namespace Exemple
{
    /// <summary>
    /// Appelant de la bibliothèque : crée la table de correspondance puis traite les médicaments
    /// </summary>
    /// <example>dotnet run --project example -- BASE FIC_TABCOR FIC_MED REP_SORTIE FINESS ANNEE PERIODE</example>
    public class Program
    {
        public static void Main(string[] tArgs)
        {
            string sRepFmt = Path.Combine(AppContext.BaseDirectory, "fmt");
            var oFichComp = new CFichComp("Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + tArgs[0]);
            // tt_MED joins on the NOSEJ_NOSEQ table this call builds, so it must run first and on
            // the same base.
            Console.WriteLine("CreerTabCor : " + oFichComp.CreerTabCor(tArgs[1], Path.Combine(sRepFmt, "tabcor.fmt"), tArgs[3]));
            Console.WriteLine("tt_MED : " + oFichComp.tt_MED(tArgs[4], tArgs[5], tArgs[6], tArgs[2], Path.Combine(sRepFmt, "med.fmt"), tArgs[3]));
        }
    }
}
