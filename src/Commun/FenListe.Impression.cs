namespace ZalriTix.Commun;

public abstract partial class FenListe
{
    /// <summary>La liste à l'écran part à l'impression : titre, filtres, total, lignes en gras.</summary>
    partial void ImprimeListe() => Etats.ImpressionsStock.Table(this, Liste, Text, SousTitreImpression(), Total.Text, LigneEnGras);
}
