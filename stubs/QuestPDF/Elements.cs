// Stand-in de QuestPDF (la bibliothèque n'est pas servie ici) : moteur de mise en page écrit d'après les appels
// de src/Etats. Ce n'est pas QuestPDF. Chaque élément se mesure dans une place donnée (tient en entier, en
// partie, ou pas du tout), puis se dessine ; ce qui n'a pas tenu continue à la page suivante.
using System;
using System.Collections.Generic;
using System.Linq;
using QuestPDF.Infrastructure;

namespace QuestPDF.Elements
{
    internal enum Genre { Rien, Partiel, Complet }

    /// <summary>Résultat d'une mesure : ce qui tient et sa taille.</summary>
    internal readonly struct Plan
    {
        public readonly Genre Genre;
        public readonly float L, H;
        public Plan(Genre genre, float l, float h) { Genre = genre; L = l; H = h; }
        public static readonly Plan Rien = new Plan(Genre.Rien, 0, 0);
        public static Plan Complet(float l, float h) => new Plan(Genre.Complet, l, h);
        public bool Tient => Genre != Genre.Rien;
    }

    internal abstract class Element
    {
        /// <summary>Marge d'arrondi des comparaisons de tailles, en points.</summary>
        internal const float Eps = 0.01f;
        /// <summary>Place « sans limite » (Unconstrained) : 200 pouces, le maximum d'une page PDF.</summary>
        internal const float Grand = 14400f;

        internal abstract Plan Mesure(float l, float h);
        /// <summary>Dessine ce qui tient dans (l, h) à l'origine courante et retient où il s'est arrêté.</summary>
        internal abstract void Dessine(float l, float h);
        internal virtual IEnumerable<Element> Enfants => Enumerable.Empty<Element>();
        /// <summary>Repart du début (en-tête, pied, en-tête de tableau : redessinés à chaque page).</summary>
        internal virtual void Raz() { foreach (var e in Enfants) e.Raz(); }
    }

    internal sealed class Vide : Element
    {
        internal override Plan Mesure(float l, float h) => Plan.Complet(0, 0);
        internal override void Dessine(float l, float h) { }
    }

    /// <summary>Case à un enfant ; sans rôle propre, elle laisse passer mesure et dessin.</summary>
    internal class Conteneur : Element, IContainer
    {
        internal Element Enfant = new Vide();
        internal bool EstVide => Enfant is Vide;
        internal override IEnumerable<Element> Enfants => new[] { Enfant };
        internal override Plan Mesure(float l, float h) => Enfant.Mesure(l, h);
        internal override void Dessine(float l, float h) => Enfant.Dessine(l, h);
    }

    internal sealed class Marge : Conteneur
    {
        internal float G, Hh, D, B;
        internal override Plan Mesure(float l, float h)
        {
            if (l - G - D < -Eps || h - Hh - B < -Eps) return Plan.Rien;
            var p = Enfant.Mesure(Math.Max(0, l - G - D), Math.Max(0, h - Hh - B));
            return p.Tient ? new Plan(p.Genre, p.L + G + D, p.H + Hh + B) : p;
        }
        internal override void Dessine(float l, float h) =>
            Rendu.Decale(G, Hh, () => Enfant.Dessine(Math.Max(0, l - G - D), Math.Max(0, h - Hh - B)));
    }

    /// <summary>Filets autour de la place reçue, à cheval sur ses bords.</summary>
    internal sealed class Bordure : Conteneur
    {
        internal float G, Hh, D, B;
        internal string Couleur = "#000000";
        internal override void Dessine(float l, float h)
        {
            Enfant.Dessine(l, h);
            if (Hh > 0) Rendu.Rectangle(-G / 2, -Hh / 2, l + G / 2 + D / 2, Hh, Couleur);
            if (B > 0) Rendu.Rectangle(-G / 2, h - B / 2, l + G / 2 + D / 2, B, Couleur);
            if (G > 0) Rendu.Rectangle(-G / 2, -Hh / 2, G, h + Hh / 2 + B / 2, Couleur);
            if (D > 0) Rendu.Rectangle(l - D / 2, -Hh / 2, D, h + Hh / 2 + B / 2, Couleur);
        }
    }

    internal sealed class Fond : Conteneur
    {
        internal string Couleur;
        internal override void Dessine(float l, float h) { Rendu.Rectangle(0, 0, l, h, Couleur); Enfant.Dessine(l, h); }
    }

    internal enum Position { Debut, Milieu, Fin }

    /// <summary>L'enfant garde sa taille mesurée et se place à gauche, au centre ou à droite (en haut, au milieu, en bas).</summary>
    internal sealed class Alignement : Conteneur
    {
        internal Position? Horizontal, Vertical;
        internal override void Dessine(float l, float h)
        {
            var p = Enfant.Mesure(l, h);
            if (!p.Tient) return;
            float dx = Horizontal == Position.Milieu ? (l - p.L) / 2 : Horizontal == Position.Fin ? l - p.L : 0;
            float dy = Vertical == Position.Milieu ? (h - p.H) / 2 : Vertical == Position.Fin ? h - p.H : 0;
            Rendu.Decale(dx, dy, () => Enfant.Dessine(Horizontal == null ? l : p.L, Vertical == null ? h : p.H));
        }
    }

    /// <summary>Prend toute la place offerte, en largeur et/ou en hauteur.</summary>
    internal sealed class Etendue : Conteneur
    {
        internal bool Largeur, Hauteur;
        internal override Plan Mesure(float l, float h)
        {
            var p = Enfant.Mesure(l, h);
            return p.Tient ? new Plan(p.Genre, Largeur ? l : p.L, Hauteur ? h : p.H) : p;
        }
    }

    /// <summary>Case de largeur et/ou de hauteur fixe ; ce qui déborde est coupé, sans erreur.</summary>
    internal sealed class Dimension : Conteneur
    {
        internal float? L, H;
        internal override Plan Mesure(float l, float h)
        {
            if (L > l + Eps || H > h + Eps) return Plan.Rien;
            var p = Enfant.Mesure(L ?? l, H ?? h);
            if (H == null && p.Genre != Genre.Complet) return p.Tient ? new Plan(p.Genre, L ?? p.L, p.H) : p;
            return Plan.Complet(L ?? (p.Tient ? p.L : l), H ?? p.H);
        }
        internal override void Dessine(float l, float h)
        {
            float ll = L ?? l, hh = H ?? h;
            var p = Enfant.Mesure(ll, hh);
            if (H == null || p.Genre == Genre.Complet) { Enfant.Dessine(ll, hh); return; }
            // Trop petit pour l'enfant : il se dessine en entier, coupé au bord de la case.
            var entier = Enfant.Mesure(ll, Grand);
            Rendu.Coupe(ll, hh, () => Enfant.Dessine(ll, Math.Max(hh, entier.H)));
        }
    }

    /// <summary>L'enfant prend sa taille naturelle sans limite ; la case elle-même ne prend aucune place.</summary>
    internal sealed class SansContrainte : Conteneur
    {
        internal override Plan Mesure(float l, float h) => Enfant.Mesure(Grand, Grand).Tient ? Plan.Complet(0, 0) : Plan.Rien;
        internal override void Dessine(float l, float h)
        {
            var p = Enfant.Mesure(Grand, Grand);
            if (p.Tient) Enfant.Dessine(p.L, p.H);
        }
    }

    internal sealed class Translation : Conteneur
    {
        internal float X, Y;
        internal override void Dessine(float l, float h) => Rendu.Decale(X, Y, () => Enfant.Dessine(l, h));
    }

    /// <summary>Éléments empilés ; à la page suivante, la colonne reprend au premier élément non fini.</summary>
    internal sealed class Colonne : Element
    {
        internal readonly List<Conteneur> Elements = new List<Conteneur>();
        internal float Espace;
        private int _premier;

        internal override IEnumerable<Element> Enfants => Elements;
        internal override void Raz() { _premier = 0; base.Raz(); }

        internal override Plan Mesure(float l, float h) => Parcours(l, h, false);
        internal override void Dessine(float l, float h) => Parcours(l, h, true);

        private Plan Parcours(float l, float h, bool dessine)
        {
            float y = 0, lmax = 0;
            int premier = _premier;
            for (int i = premier; i < Elements.Count; i++)
            {
                if (i > premier) y += Espace;
                var p = Elements[i].Mesure(l, Math.Max(0, h - y));
                if (!p.Tient || (i > premier && y > h + Eps))
                    return i == premier ? Plan.Rien : new Plan(Genre.Partiel, lmax, y - Espace);
                if (dessine)
                {
                    Rendu.Decale(0, y, () => Elements[i].Dessine(l, p.H));
                    if (p.Genre == Genre.Complet) _premier = i + 1;
                }
                y += p.H; lmax = Math.Max(lmax, p.L);
                if (p.Genre == Genre.Partiel) return new Plan(Genre.Partiel, lmax, y);
            }
            return Plan.Complet(lmax, y);
        }
    }

    /// <summary>Éléments côte à côte : largeurs fixes, puis le reste partagé au prorata des poids relatifs.</summary>
    internal sealed class Ligne : Element
    {
        internal readonly List<(Conteneur c, float? fixe, float poids)> Elements = new List<(Conteneur, float?, float)>();
        internal float Espace;
        private bool[] _fini = new bool[0];

        internal override IEnumerable<Element> Enfants => Elements.Select(e => e.c);
        internal override void Raz() { _fini = new bool[Elements.Count]; base.Raz(); }

        private float[] Largeurs(float l)
        {
            float fixes = Elements.Sum(e => e.fixe ?? 0) + Espace * Math.Max(0, Elements.Count - 1);
            float poids = Elements.Where(e => e.fixe == null).Sum(e => e.poids);
            float reste = Math.Max(0, l - fixes);
            return Elements.Select(e => e.fixe ?? (poids > 0 ? reste * e.poids / poids : 0)).ToArray();
        }

        internal override Plan Mesure(float l, float h)
        {
            if (_fini.Length != Elements.Count) _fini = new bool[Elements.Count];
            var larg = Largeurs(l);
            float hmax = 0; bool partiel = false;
            for (int i = 0; i < Elements.Count; i++)
            {
                if (_fini[i]) continue;
                var p = Elements[i].c.Mesure(larg[i], h);
                if (!p.Tient) return Plan.Rien;
                hmax = Math.Max(hmax, p.H);
                partiel |= p.Genre == Genre.Partiel;
            }
            float largeur = larg.Sum() + Espace * Math.Max(0, Elements.Count - 1);
            return new Plan(partiel ? Genre.Partiel : Genre.Complet, largeur, hmax);
        }

        internal override void Dessine(float l, float h)
        {
            if (!Mesure(l, h).Tient) return;
            var larg = Largeurs(l);
            float x = 0;
            for (int i = 0; i < Elements.Count; i++)
            {
                if (!_fini[i])
                {
                    var c = Elements[i].c;
                    var p = c.Mesure(larg[i], h);
                    float li = larg[i];
                    Rendu.Decale(x, 0, () => c.Dessine(li, h));
                    _fini[i] = p.Genre == Genre.Complet;
                }
                x += larg[i] + Espace;
            }
        }
    }

    /// <summary>Tableau : lignes de cellules de largeurs relatives ; l'en-tête se répète en haut de chaque page.</summary>
    internal sealed class Tableau : Element
    {
        internal readonly List<float> Poids = new List<float>();
        internal readonly List<Conteneur> CellulesEntete = new List<Conteneur>(), Cellules = new List<Conteneur>();
        private Colonne _entete, _corps;

        internal override IEnumerable<Element> Enfants { get { Construit(); return new Element[] { _entete, _corps }; } }

        /// <summary>Range les cellules, dans l'ordre de leur ajout, en lignes d'autant de cellules que de colonnes.</summary>
        private void Construit()
        {
            if (_corps != null) return;
            Colonne Lignes(List<Conteneur> cellules)
            {
                var col = new Colonne();
                for (int i = 0; i < cellules.Count; i += Math.Max(1, Poids.Count))
                {
                    var ligne = new Ligne();
                    for (int j = 0; j < Poids.Count && i + j < cellules.Count; j++) ligne.Elements.Add((cellules[i + j], null, Poids[j]));
                    // Une dernière ligne incomplète garde les largeurs des colonnes.
                    for (int j = cellules.Count - i; j < Poids.Count; j++) ligne.Elements.Add((new Conteneur(), null, Poids[j]));
                    col.Elements.Add(new Conteneur { Enfant = ligne });
                }
                return col;
            }
            _entete = Lignes(CellulesEntete);
            _corps = Lignes(Cellules);
        }

        internal override Plan Mesure(float l, float h)
        {
            Construit();
            var e = _entete.Mesure(l, h);
            if (e.Genre != Genre.Complet) return Plan.Rien;
            var c = _corps.Mesure(l, h - e.H);
            return c.Tient ? new Plan(c.Genre, l, e.H + c.H) : c;
        }

        internal override void Dessine(float l, float h)
        {
            Construit();
            var e = _entete.Mesure(l, h);
            if (e.Genre != Genre.Complet) return;
            _entete.Dessine(l, e.H);
            _entete.Raz();
            Rendu.Decale(0, e.H, () => _corps.Dessine(l, h - e.H));
        }
    }

    /// <summary>Couches superposées ; la couche principale donne la taille, les autres se dessinent dans la même place.</summary>
    internal sealed class Couches : Element
    {
        internal readonly List<(Conteneur c, bool principale)> Liste = new List<(Conteneur, bool)>();
        private Conteneur Principale => Liste.FirstOrDefault(x => x.principale).c ?? new Conteneur();

        internal override IEnumerable<Element> Enfants => Liste.Select(x => x.c);
        internal override Plan Mesure(float l, float h) => Principale.Mesure(l, h);
        internal override void Dessine(float l, float h)
        {
            foreach (var (c, principale) in Liste)
            {
                c.Dessine(l, h);
                if (!principale) c.Raz();
            }
        }
    }

    /// <summary>Un contenu suivi d'un bloc « après », redessiné sous le contenu à chaque page.</summary>
    internal sealed class Decoration : Element
    {
        internal readonly Conteneur Contenu = new Conteneur(), Apres = new Conteneur();
        internal override IEnumerable<Element> Enfants => new Element[] { Contenu, Apres };

        internal override Plan Mesure(float l, float h)
        {
            var a = Apres.Mesure(l, h);
            if (a.Genre != Genre.Complet) return Plan.Rien;
            var c = Contenu.Mesure(l, h - a.H);
            return c.Tient ? new Plan(c.Genre, Math.Max(a.L, c.L), c.H + a.H) : c;
        }

        internal override void Dessine(float l, float h)
        {
            var a = Apres.Mesure(l, h);
            if (a.Genre != Genre.Complet) return;
            var c = Contenu.Mesure(l, h - a.H);
            if (!c.Tient) return;
            Contenu.Dessine(l, c.H);
            Rendu.Decale(0, c.H, () => Apres.Dessine(l, a.H));
            Apres.Raz();
        }
    }

    /// <summary>Image ajustée à la place offerte, proportions gardées.</summary>
    internal sealed class ImageElement : Element
    {
        internal byte[] Octets;
        private PdfSharp.Drawing.XImage _image;
        private PdfSharp.Drawing.XImage Image => _image ??= PdfSharp.Drawing.XImage.FromStream(new System.IO.MemoryStream(Octets));

        private (float l, float h) Taille(float l, float h)
        {
            float pl = Image.PixelWidth, ph = Image.PixelHeight;
            if (pl <= 0 || ph <= 0) return (0, 0);
            float k = Math.Min(l / pl, h / ph);
            return (pl * k, ph * k);
        }

        internal override Plan Mesure(float l, float h) { var (ll, hh) = Taille(l, h); return Plan.Complet(ll, hh); }
        internal override void Dessine(float l, float h)
        {
            var (ll, hh) = Taille(l, h);
            if (ll > 0 && hh > 0) Rendu.Image(Image, ll, hh);
        }
    }
}
