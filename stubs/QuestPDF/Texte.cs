// Stand-in de QuestPDF (la bibliothèque n'est pas servie ici) : bloc de texte (morceaux de styles différents,
// retour à la ligne aux espaces et aux "\n", numéros de page, nombre de lignes limité). Ce n'est pas QuestPDF.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using PdfSharp.Drawing;
using QuestPDF.Infrastructure;

namespace QuestPDF.Elements
{
    /// <summary>
    /// Lays out styled pieces of text into lines for a width and draws or measures them in a given
    /// height: pieces split at "\n" and at runs of spaces, a word wider than the line is cut
    /// between characters, trailing spaces are dropped, and with MaxLignes the last kept line is
    /// cut to fit with Ellipse. The lines are cached per width, page number, page total and page
    /// style. Measuring and drawing share Parcours, which takes only whole lines that fit. Drawing
    /// moves _premiere past the drawn lines so the next call continues from there, and Raz restarts
    /// at the first line.
    /// </summary>
    internal enum Special { Aucun, PageCourante, TotalPages }

    internal sealed class Morceau
    {
        internal string Texte = "";
        internal TextStyle Style = new TextStyle();
        internal Special Special;
    }

    internal sealed class Texte : Element
    {
        internal readonly List<Morceau> Morceaux = new List<Morceau>();
        internal TextStyle Defaut = new TextStyle();
        internal int? MaxLignes;
        internal string Ellipse = "";
        private int _premiere;
        private (float l, int page, int total, TextStyle style) _cle;
        private List<LigneTexte> _cache;

        private sealed class Bout { internal string S; internal XFont Police; internal string Couleur; internal float L; }
        private sealed class LigneTexte
        {
            internal readonly List<Bout> Bouts = new List<Bout>();
            internal float L, Ascendant, Hauteur;
        }

        internal override void Raz() => _premiere = 0;

        private List<LigneTexte> Lignes(float l)
        {
            var cle = (l, Rendu.Page, Rendu.Total, Rendu.StylePage);
            if (_cache != null && _cle.Equals(cle)) return _cache;
            _cle = cle;
            return _cache = MetEnLignes(l);
        }

        private List<LigneTexte> MetEnLignes(float l)
        {
            var lignes = new List<LigneTexte>();
            var cur = new LigneTexte();
            bool coupee = false;

            void Hauteur(XFont police)
            {
                cur.Hauteur = Math.Max(cur.Hauteur, (float)police.GetHeight());
                cur.Ascendant = Math.Max(cur.Ascendant, Rendu.Ascendant(police));
            }
            void Ajoute(string s, XFont police, string couleur)
            {
                float w = Rendu.Largeur(s, police);
                var dernier = cur.Bouts.LastOrDefault();
                if (dernier != null && dernier.Police == police && dernier.Couleur == couleur) { dernier.S += s; dernier.L += w; }
                else cur.Bouts.Add(new Bout { S = s, Police = police, Couleur = couleur, L = w });
                cur.L += w;
                Hauteur(police);
            }
            void Ferme()
            {
                // Les espaces de fin de ligne ne comptent pas dans la largeur.
                var dernier = cur.Bouts.LastOrDefault();
                if (dernier != null && dernier.S.EndsWith(" "))
                {
                    dernier.S = dernier.S.TrimEnd(' ');
                    dernier.L = Rendu.Largeur(dernier.S, dernier.Police);
                    cur.L = cur.Bouts.Sum(b => b.L);
                }
                lignes.Add(cur);
                cur = new LigneTexte();
            }

            foreach (var m in Morceaux)
            {
                var style = m.Style.Sur(Defaut).Sur(Rendu.StylePage).Sur(Rendu.StyleBase);
                var police = Rendu.Police(style);
                string texte = m.Special == Special.PageCourante ? Rendu.Page.ToString()
                    : m.Special == Special.TotalPages ? (Rendu.Total > 0 ? Rendu.Total : Rendu.Page).ToString()
                    : m.Texte ?? "";
                var parts = texte.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
                for (int k = 0; k < parts.Length; k++)
                {
                    if (k > 0) { Hauteur(police); Ferme(); coupee = false; }
                    foreach (var mot in Regex.Split(parts[k], "( +)").Where(x => x != ""))
                    {
                        if (mot[0] == ' ')
                        {
                            if (!(coupee && cur.Bouts.Count == 0)) Ajoute(mot, police, style.Couleur);
                            continue;
                        }
                        float w = Rendu.Largeur(mot, police);
                        if (cur.L + w > l + Eps && cur.Bouts.Count > 0) { Ferme(); coupee = true; }
                        if (w <= l + Eps) { Ajoute(mot, police, style.Couleur); continue; }
                        // Mot plus large que la ligne : coupé entre deux caractères.
                        var reste = mot;
                        while (reste != "")
                        {
                            int n = 1;
                            while (n < reste.Length && cur.L + Rendu.Largeur(reste.Substring(0, n + 1), police) <= l + Eps) n++;
                            Ajoute(reste.Substring(0, n), police, style.Couleur);
                            reste = reste.Substring(n);
                            if (reste != "") { Ferme(); coupee = true; }
                        }
                    }
                }
            }
            if (cur.Bouts.Count > 0) Ferme();

            if (MaxLignes is int max && lignes.Count > max)
            {
                lignes.RemoveRange(max, lignes.Count - max);
                if (max > 0)
                {
                    // La dernière ligne gardée finit par l'ellipse, raccourcie pour tenir.
                    var der = lignes[max - 1];
                    var b = der.Bouts.FirstOrDefault();
                    if (b != null)
                    {
                        var s = string.Concat(der.Bouts.Select(x => x.S));
                        while (s != "" && Rendu.Largeur(s + Ellipse, b.Police) > l + Eps) s = s.Substring(0, s.Length - 1);
                        s = s.TrimEnd() + Ellipse;
                        der.Bouts.Clear();
                        der.Bouts.Add(new Bout { S = s, Police = b.Police, Couleur = b.Couleur, L = Rendu.Largeur(s, b.Police) });
                        der.L = der.Bouts[0].L;
                    }
                }
            }
            return lignes;
        }

        internal override Plan Mesure(float l, float h) => Parcours(l, h, false);
        internal override void Dessine(float l, float h) => Parcours(l, h, true);

        private Plan Parcours(float l, float h, bool dessine)
        {
            var lignes = Lignes(l);
            if (_premiere >= lignes.Count) return Plan.Complet(0, 0);
            float y = 0, lmax = 0;
            int i = _premiere;
            for (; i < lignes.Count && y + lignes[i].Hauteur <= h + Eps; i++)
            {
                var ligne = lignes[i];
                if (dessine)
                {
                    float x = 0;
                    foreach (var b in ligne.Bouts) { Rendu.Ecrit(b.S, b.Police, b.Couleur, x, y + ligne.Ascendant); x += b.L; }
                }
                y += ligne.Hauteur; lmax = Math.Max(lmax, ligne.L);
            }
            if (i == _premiere) return Plan.Rien;
            var plan = new Plan(i == lignes.Count ? Genre.Complet : Genre.Partiel, lmax, y);
            if (dessine) _premiere = i;
            return plan;
        }
    }
}
