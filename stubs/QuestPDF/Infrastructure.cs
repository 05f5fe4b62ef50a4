// Stand-in de QuestPDF (la bibliothèque n'est pas servie ici) : types de base écrits d'après les appels
// de src/Etats. Ce n'est pas QuestPDF ; la mise en page est celle de Elements.cs, le dessin passe par PDFsharp.
using System;

namespace QuestPDF.Infrastructure
{
    /// <summary>Un document : ses métadonnées, ses réglages et sa composition en pages.</summary>
    public interface IDocument
    {
        DocumentMetadata GetMetadata();
        DocumentSettings GetSettings();
        void Compose(IDocumentContainer container);
    }

    /// <summary>Reçoit les suites de pages du document (une par appel de Page).</summary>
    public interface IDocumentContainer
    {
        void Page(Action<QuestPDF.Fluent.PageDescriptor> handler);
    }

    /// <summary>Une case de mise en page qui reçoit un seul élément.</summary>
    public interface IContainer { }

    public class DocumentMetadata
    {
        public string Title { get; set; }
        public string Creator { get; set; }
    }

    public class DocumentSettings
    {
        public static DocumentSettings Default => new DocumentSettings();
    }

    /// <summary>Unité des mesures ; une valeur sans unité est en points.</summary>
    public enum Unit { Point, Millimetre }

    /// <summary>Style de texte : chaque valeur non fixée vient du style englobant.</summary>
    public class TextStyle
    {
        internal string Famille;
        internal float? Taille;
        internal string Couleur;
        internal bool? Gras, Italique;

        public static TextStyle Default => new TextStyle();

        internal TextStyle Copie() => (TextStyle)MemberwiseClone();

        /// <summary>Ce style complété par un style parent.</summary>
        internal TextStyle Sur(TextStyle parent) => parent == null ? this : new TextStyle
        {
            Famille = Famille ?? parent.Famille, Taille = Taille ?? parent.Taille, Couleur = Couleur ?? parent.Couleur,
            Gras = Gras ?? parent.Gras, Italique = Italique ?? parent.Italique
        };
    }

    internal static class Unites
    {
        internal static float Points(this Unit unite, float valeur) => unite == Unit.Millimetre ? valeur * 72f / 25.4f : valeur;
    }
}
