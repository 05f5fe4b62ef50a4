/*
 * A start-up dialog built directly on Form. Ouvrir or a double-click, Créer and Rejoindre all end
 * in Termine, which records the name, optionally stores it as the dossier to open automatically,
 * and sets OK so that Choisit returns it. Quitter sets Cancel and Choisit returns "". Button
 * actions show their exceptions through JournalErreurs. Saisie is a one-line input box that this
 * class's own steps also use.
 */
using ZalriTix.Commun;

namespace ZalriTix.Fenetres;

/// <summary>Choix du dossier au démarrage : ouvrir un dossier de ce poste, en créer un, ou rejoindre
/// avec un code le dossier d'un PC serveur.</summary>
public class Fen_ChoixDossier : Form
{
    private readonly ListBox _liste = new() { IntegralHeight = false };
    private readonly CheckBox _auto = new() { Text = "Toujours ouvrir ce dossier au démarrage", AutoSize = true };
    private string _choisi = "";

    /// <summary>Nom du dossier choisi ; "" si l'utilisateur abandonne.</summary>
    public static string Choisit()
    {
        using var f = new Fen_ChoixDossier();
        return f.ShowDialog() == DialogResult.OK ? f._choisi : "";
    }

    public Fen_ChoixDossier()
    {
        Text = "SoftyGest Stock® - Choix du dossier";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = MinimizeBox = false;
        ClientSize = new Size(520, 330);
        _liste.Bounds = new Rectangle(16, 16, 300, 260);
        // The double-click calls Ouvre directly, without the exception wrapper that the buttons
        // add.
        _liste.DoubleClick += (_, _) => Ouvre();
        _auto.Location = new Point(16, 290);
        Controls.AddRange(new Control[] { _liste, _auto });
        // Bouton captures y and moves it 44 px down per call, so the four buttons stack in the
        // order they are created.
        int y = 16;
        Button Bouton(string texte, Action action)
        {
            var b = new Button { Text = texte, Bounds = new Rectangle(330, y, 174, 34) };
            b.Click += (_, _) => { try { action(); } catch (Exception ex) { JournalErreurs.Affiche(ex, "Dossier"); } };
            Controls.Add(b);
            y += 44;
            return b;
        }
        AcceptButton = Bouton("Ouvrir", Ouvre);
        Bouton("Créer un dossier", Cree);
        Bouton("Rejoindre avec un code", Rejoint);
        // Setting DialogResult on a modal form is enough to close it.
        CancelButton = Bouton("Quitter", () => DialogResult = DialogResult.Cancel);
        // The list is filled in the constructor, before the form is shown.
        Remplit();
    }

    private void Remplit()
    {
        _liste.Items.Clear();
        foreach (var nom in Dossiers.Liste()) _liste.Items.Add(nom);
        // The first dossier is preselected so that Enter, bound to Ouvrir, opens it at once.
        if (_liste.Items.Count > 0) _liste.SelectedIndex = 0;
    }

    private void Ouvre()
    {
        // SelectedItem is null when the list is empty.
        if (_liste.SelectedItem is not string nom) { Outils.Info("Choisissez un dossier, ou créez-en un."); return; }
        Termine(nom);
    }

    private void Termine(string nom)
    {
        _choisi = nom;
        // The auto-open choice is written in two places: the dossier settings and the global
        // value.
        if (_auto.Checked) { Dossiers.DossierAuto = nom; Globales.DossierStocké = nom; }
        DialogResult = DialogResult.OK;
    }

    private void Cree()
    {
        var nom = Saisie("Nom du nouveau dossier :").Trim();
        if (nom == "") return;
        // Refuses names with characters that are invalid in a file name, checking the backslash
        // explicitly as well.
        if (nom.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || nom.Contains("\\")) { Outils.Info("Ce nom contient des caractères interdits."); return; }
        if (Dossiers.Existe(nom)) { Outils.Info("Ce dossier existe déjà."); return; }
        // A negative index means the choice was abandoned. Index 0 creates a MONO dossier with no
        // server name; index 1 creates a CS dossier with this machine as its server.
        int mode = Outils.Choix("Mode du dossier", "Monoposte (bases locales)", "Client/serveur (la base est sur ce PC)");
        if (mode < 0) return;
        Cursor = Cursors.WaitCursor;
        try { Dossiers.Cree(nom, mode == 0 ? "MONO" : "CS", mode == 0 ? "" : Environment.MachineName); }
        finally { Cursor = Cursors.Default; }
        // The list is refilled so that it includes the new dossier.
        Remplit();
        Termine(nom);
    }

    /// <summary>Dossier d'un PC serveur rejoint de l'extérieur avec le code donné par le bureau (par le relais).</summary>
    private void Rejoint()
    {
        var code = Saisie("Code donné par le bureau :").Trim();
        if (code == "") return;
        string nom;
        Cursor = Cursors.WaitCursor;
        try { nom = AccesDistant.RejointAvecCode(code); }
        catch (InvalidOperationException ex) { Outils.Info(ex.Message); return; }
        finally { Cursor = Cursors.Default; }
        Remplit();
        Termine(nom);
    }

    /// <summary>Petite fenêtre de saisie d'une ligne ; "" si annulée.</summary>
    internal static string Saisie(string question)
    {
        using var f = new Form { Text = "SoftyGest Stock®", FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent, MaximizeBox = false, MinimizeBox = false, ClientSize = new Size(380, 110) };
        var champ = new TextBox { Bounds = new Rectangle(16, 36, 348, 24) };
        var ok = new Button { Text = "OK", Bounds = new Rectangle(184, 70, 86, 28), DialogResult = DialogResult.OK };
        var annuler = new Button { Text = "Annuler", Bounds = new Rectangle(278, 70, 86, 28), DialogResult = DialogResult.Cancel };
        f.Controls.AddRange(new Control[] { new Label { Text = question, Bounds = new Rectangle(16, 12, 348, 20) }, champ, ok, annuler });
        f.AcceptButton = ok; f.CancelButton = annuler;
        // The OK and Annuler buttons carry their own DialogResult, so either closes the box. The
        // text comes back untrimmed, and the callers trim it.
        return f.ShowDialog() == DialogResult.OK ? champ.Text : "";
    }
}
