/*
 * Stand-in de la bibliothèque native any2csv, qui ne peut être obtenue ici.
 * any2csvcpt découpe un fichier à positions fixes selon un format (une ligne par champ :
 * NOM;DEBUT;LONGUEUR, DEBUT à partir de 1) et écrit sNomRepOut/sFicOut : pour chaque ligne
 * un compteur à partir de 1 puis chaque champ sans ses espaces, séparés par ';'.
 * Elle écrit aussi sNomRepOut/schema.ini, qui nomme les colonnes pour l'import
 * (CPTENR puis les champs du format). Retourne 0, ou 1 si un fichier ne peut être ouvert.
 */
#include <stdio.h>
#include <string.h>

#define NB_CHAMPS 64

typedef struct
{
    char sNom[64];
    int iDeb;
    int iLg;
} Champ;

int any2csvcpt(const char *sNomFicEnt, const char *sFicOut, const char *sNomRepOut, const char *sFic_Fmt)
{
    static char sLigne[65536];
    char sChemin[4096];
    Champ tChamps[NB_CHAMPS];
    int iNb = 0, i;
    long lCpt = 0;
    FILE *pFmt, *pEnt, *pSor, *pIni;

    if ((pFmt = fopen(sFic_Fmt, "r")) == NULL)
        return 1;
    while (iNb < NB_CHAMPS && fgets(sLigne, sizeof sLigne, pFmt))
        if (sscanf(sLigne, " %63[^;];%d;%d", tChamps[iNb].sNom, &tChamps[iNb].iDeb, &tChamps[iNb].iLg) == 3)
            iNb++;
    fclose(pFmt);

    if ((pEnt = fopen(sNomFicEnt, "rb")) == NULL)
        return 1;
    snprintf(sChemin, sizeof sChemin, "%s/%s", sNomRepOut, sFicOut);
    pSor = fopen(sChemin, "wb");
    snprintf(sChemin, sizeof sChemin, "%s/schema.ini", sNomRepOut);
    pIni = fopen(sChemin, "wb");
    if (pSor == NULL || pIni == NULL)
    {
        fclose(pEnt);
        if (pSor) fclose(pSor);
        if (pIni) fclose(pIni);
        return 1;
    }

    fprintf(pIni, "[%s]\r\nColNameHeader=False\r\nFormat=Delimited(;)\r\nCol1=CPTENR Text\r\n", sFicOut);
    for (i = 0; i < iNb; i++)
        fprintf(pIni, "Col%d=%s Text\r\n", i + 2, tChamps[i].sNom);
    fclose(pIni);

    while (fgets(sLigne, sizeof sLigne, pEnt))
    {
        int iLgLigne = (int)strcspn(sLigne, "\r\n");
        fprintf(pSor, "%ld", ++lCpt);
        for (i = 0; i < iNb; i++)
        {
            int iDeb = tChamps[i].iDeb - 1, iFin = iDeb + tChamps[i].iLg;
            if (iFin > iLgLigne) iFin = iLgLigne;
            while (iDeb < iFin && sLigne[iDeb] == ' ') iDeb++;
            while (iFin > iDeb && sLigne[iFin - 1] == ' ') iFin--;
            fprintf(pSor, ";%.*s", iFin > iDeb ? iFin - iDeb : 0, sLigne + iDeb);
        }
        fputc('\n', pSor);
    }
    fclose(pEnt);
    fclose(pSor);
    return 0;
}
