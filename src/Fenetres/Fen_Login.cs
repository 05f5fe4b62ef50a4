/*
 * Lets a collaborator log in to the open file, or creates the first collaborator when PERSONNE is
 * empty. The constructor reads the mode and the empty-table test once and shows only the fields
 * that fit them. Valide then takes one path: the first-collaborator name, a typed badge, or a
 * chosen collaborator with a password. The static helpers ModeConnexion, MotDePasseValable and
 * PersonneParBadge only read the database and can be called without the form. The dialog closes
 * with OK only after Demarrage.Connecte has run.
 */
using ZalriTix.Commun;

namespace ZalriTix.Fenetres;

/// <summary>
/// Connexion d'un collaborateur au dossier ouvert, selon SOCIETE.CHOIXLOGINPC : 1 collaborateur et
/// mot de passe, 2 badge seul, 3 mot de passe ou badge (sans aucun badge enregistré : mode 1).
/// Un collaborateur sans mot de passe entre sans en saisir. Un dossier sans collaborateur demande
/// le nom du premier (sans groupe : tous les droits). changement : F1, changement d'utilisateur.
/// </summary>
public class Fen_Login : Form
{
    private readonly ComboBox _collaborateurs = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly TextBox _motDePasse = new() { UseSystemPasswordChar = true };
    private readonly TextBox _badge = new() { UseSystemPasswordChar = true };
    private readonly TextBox _premier = new() { MaxLength = 50 };
    private readonly CheckBox _memorise = new() { Text = "Connexion automatique", AutoSize = true };
    private readonly int _mode;
    private readonly bool _aucun;

    public Fen_Login(bool changement)
    {
        Text = changement ? "Changer d'utilisateur" : "Connexion - " + Globales.gsNomBase;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = MinimizeBox = false;
        ClientSize = new Size(440, 230);
        _mode = ModeConnexion();
        // Counted once: if a row is added while the dialog is open, Valide still takes the
        // first-collaborator path.
        _aucun = Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM PERSONNE")) == 0;
        int y = 16;
        // Places a label and its control on the next row, then moves y down 36 points, so the
        // order of the calls sets the order on screen.
        void Ligne(string libelle, Control c)
        {
            Controls.Add(new Label { Text = libelle, Bounds = new Rectangle(16, y + 3, 130, 22) });
            c.Bounds = new Rectangle(150, y, 270, 24);
            Controls.Add(c);
            y += 36;
        }
        if (_aucun) Ligne("Premier collaborateur :", _premier);
        else
        {
            if (_mode != 2)
            {
                // Each item holds the key and the trimmed name; DisplayMember "Value" shows the
                // name, and Valide reads the key back.
                foreach (DataRow r in Bdd.Requete("SELECT PECLEUNIK, NOMPRENOM FROM PERSONNE ORDER BY " + Bdd.Alpha("NOMPRENOM")).Rows)
                    _collaborateurs.Items.Add(new KeyValuePair<long, string>(Convert.ToInt64(r["PECLEUNIK"]), Convert.ToString(r["NOMPRENOM"]).Trim()));
                _collaborateurs.DisplayMember = "Value";
                if (_collaborateurs.Items.Count > 0) _collaborateurs.SelectedIndex = 0;
                Ligne("Collaborateur :", _collaborateurs);
                Ligne("Mot de passe :", _motDePasse);
            }
            // In mode 1 the badge box is never added, so its text stays empty and Valide never
            // takes the badge path.
            if (_mode != 1) Ligne("Badge :", _badge);
        }
        // When changing user, the checkbox is not shown and stays unchecked, so no automatic login
        // is written.
        if (!changement)
        {
            _memorise.Location = new Point(150, y);
            Controls.Add(_memorise);
        }
        // The buttons stay at a fixed height whatever y has reached.
        var ok = new Button { Text = "OK", Bounds = new Rectangle(230, 186, 90, 30) };
        var annuler = new Button { Text = "Annuler", Bounds = new Rectangle(330, 186, 90, 30), DialogResult = DialogResult.Cancel };
        // OK has no DialogResult of its own, so a failed check returns early and leaves the dialog
        // open.
        ok.Click += (_, _) => Valide();
        Controls.AddRange(new Control[] { ok, annuler });
        AcceptButton = ok;
        CancelButton = annuler;
    }

    private void Valide()
    {
        long id; string nom;
        if (_aucun)
        {
            nom = _premier.Text.Trim();
            if (nom == "") { Outils.Info("Saisissez le nom du premier collaborateur."); return; }
            id = Bdd.AjouteId("PERSONNE", new Dictionary<string, object> { ["NOMPRENOM"] = nom }, "PECLEUNIK");
        }
        else if (_badge.Text.Trim() != "")
        {
            (id, nom) = PersonneParBadge(_badge.Text);
            if (id == 0) { Outils.Info("Badge inconnu."); _badge.Clear(); return; }
        }
        else if (_mode == 2) { Outils.Info("Scannez votre badge."); return; }
        else
        {
            if (_collaborateurs.SelectedItem is not KeyValuePair<long, string> choisi) { Outils.Info("Choisissez un collaborateur."); return; }
            (id, nom) = (choisi.Key, choisi.Value);
            if (!MotDePasseValable(id, _motDePasse.Text)) { Outils.Info("Mot de passe incorrect."); _motDePasse.Clear(); return; }
        }
        Demarrage.Connecte(id, nom);
        if (_memorise.Checked)
            Outils.IniEcrit("LOGINAUTO", "LOGINAUTO", id.ToString(), Path.Combine(Globales.RepDossier, "LOGINAUTO.ini"));
        DialogResult = DialogResult.OK;
    }

    /// <summary>Mode 1, 2 ou 3 (SOCIETE.CHOIXLOGINPC) ; sans aucun badge enregistré, mode 1.</summary>
    public static int ModeConnexion()
    {
        // No SOCIETE row or a null value gives 1, and other values are bounded, e.g. 0 becomes 1
        // and 5 becomes 3.
        int choix = Math.Clamp(Convert.ToInt32(Bdd.Valeur("SELECT FIRST 1 COALESCE(CHOIXLOGINPC, 1) FROM SOCIETE") ?? 1), 1, 3);
        if (choix == 1) return 1;
        // Modes 2 and 3 fall back to 1 when no collaborator has a non-blank CODEBARRE, so nobody
        // is locked out.
        return Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM PERSONNE WHERE COALESCE(TRIM(CODEBARRE), '') <> ''")) == 0 ? 1 : choix;
    }

    /// <summary>Vrai si le mot de passe est celui du collaborateur (sans mot de passe enregistré : toujours vrai).</summary>
    public static bool MotDePasseValable(long id, string motDePasse)
    {
        var stocke = Convert.ToString(Bdd.Valeur("SELECT LOGIN FROM PERSONNE WHERE PECLEUNIK = @P", ("@P", id)) ?? "").Trim();
        // The typed password's fingerprint is compared with the trimmed LOGIN; an empty LOGIN
        // accepts any input, including an empty one.
        return stocke == "" || Demarrage.EmpreinteMotDePasse(motDePasse) == stocke;
    }

    /// <summary>Collaborateur du badge scanné ; (0, "") s'il est inconnu.</summary>
    public static (long id, string nom) PersonneParBadge(string code)
    {
        // Both sides are trimmed, and a null code becomes "", which a blank CODEBARRE could match.
        var t = Bdd.Requete("SELECT FIRST 1 PECLEUNIK, NOMPRENOM FROM PERSONNE WHERE TRIM(CODEBARRE) = @C", ("@C", (code ?? "").Trim()));
        return t.Rows.Count == 0 ? (0, "") : (Convert.ToInt64(t.Rows[0][0]), Convert.ToString(t.Rows[0][1]).Trim());
    }
}
