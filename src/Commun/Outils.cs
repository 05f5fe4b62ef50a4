namespace ZalriTix.Commun;

/// <summary>Messages, saisie de nombres à la française et fichiers .INI.</summary>
public static class Outils
{
    private const string Titre = "SoftyGest Stock®";
    private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");

    /// <summary>Sans fenêtre de message (exécution sans utilisateur, tests) : Info et Erreur ne montrent rien,
    /// OuiNon répond ReponseOuiNon et Choix ReponseChoix.</summary>
    public static bool Silencieux;
    public static bool ReponseOuiNon = true;
    public static int ReponseChoix;

    public static void Info(string message)
    {
        if (!Silencieux) MessageBox.Show(message, Titre, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    public static void Erreur(string message)
    {
        if (!Silencieux) MessageBox.Show(message, Titre, MessageBoxButtons.OK, MessageBoxIcon.Error);
    }

    public static bool OuiNon(string question) =>
        Silencieux ? ReponseOuiNon : MessageBox.Show(question, Titre, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;

    /// <summary>Un bouton par choix ; rend l'indice du choix, ou -1 si l'utilisateur ferme sans choisir.</summary>
    public static int Choix(string titre, params string[] choix)
    {
        if (Silencieux) return ReponseChoix;
        using var f = new Form
        {
            Text = titre, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterScreen,
            MinimizeBox = false, MaximizeBox = false, ClientSize = new Size(420, 20 + choix.Length * 44), ShowInTaskbar = false,
        };
        int rendu = -1;
        for (int i = 0; i < choix.Length; i++)
        {
            int n = i;
            var b = new Button { Text = choix[i], Bounds = new Rectangle(20, 12 + i * 44, 380, 36) };
            b.Click += (_, _) => { rendu = n; f.DialogResult = DialogResult.OK; };
            f.Controls.Add(b);
        }
        f.ShowDialog();
        return rendu;
    }

    /// <summary>Nombre saisi à la française (virgule ou point, espaces de milliers) ; vide ou illisible : 0.</summary>
    public static decimal Val(string texte)
    {
        var s = (texte ?? "").Trim().Replace(" ", "").Replace("\u00a0", "").Replace("\u202f", "").Replace('.', ',');
        return decimal.TryParse(s, NumberStyles.Number, Fr, out var v) ? v : 0m;
    }

    /// <summary>Égalité de deux valeurs lues en base ou à l'écran (nombres comparés en nombres, textes sans espaces de fin).</summary>
    public static bool ValeursEgales(object a, object b)
    {
        if (a is null or DBNull || b is null or DBNull) return a is null or DBNull && b is null or DBNull;
        if (a is IConvertible && b is IConvertible && !(a is string) && !(b is string))
        {
            try { return Convert.ToDecimal(a) == Convert.ToDecimal(b); } catch (Exception) { }
        }
        return string.Equals(Convert.ToString(a, CultureInfo.InvariantCulture).Trim(), Convert.ToString(b, CultureInfo.InvariantCulture).Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Valeur d'une clé d'un fichier .INI ; defaut si le fichier, la section ou la clé manque.</summary>
    public static string IniLit(string section, string cle, string defaut, string fichier)
    {
        try
        {
            if (!File.Exists(fichier)) return defaut;
            string courante = null;
            foreach (var brute in File.ReadAllLines(fichier))
            {
                var ligne = brute.Trim();
                if (ligne.StartsWith("[") && ligne.EndsWith("]")) { courante = ligne.Substring(1, ligne.Length - 2).Trim(); continue; }
                int egal = ligne.IndexOf('=');
                if (egal > 0 && string.Equals(courante, section, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(ligne.Substring(0, egal).Trim(), cle, StringComparison.OrdinalIgnoreCase))
                    return ligne.Substring(egal + 1).Trim();
            }
        }
        catch (Exception) { }
        return defaut;
    }

    /// <summary>Écrit une clé dans un fichier .INI (créé s'il manque) ; false si l'écriture échoue.</summary>
    public static bool IniEcrit(string section, string cle, string valeur, string fichier)
    {
        try
        {
            var lignes = File.Exists(fichier) ? File.ReadAllLines(fichier).ToList() : new List<string>();
            int debut = lignes.FindIndex(l => string.Equals(l.Trim(), "[" + section + "]", StringComparison.OrdinalIgnoreCase));
            if (debut < 0)
            {
                lignes.Add("[" + section + "]");
                lignes.Add(cle + "=" + valeur);
            }
            else
            {
                int fin = debut + 1;
                while (fin < lignes.Count && !lignes[fin].Trim().StartsWith("[")) fin++;
                int ici = -1;
                for (int i = debut + 1; i < fin; i++)
                {
                    int egal = lignes[i].IndexOf('=');
                    if (egal > 0 && string.Equals(lignes[i].Substring(0, egal).Trim(), cle, StringComparison.OrdinalIgnoreCase)) ici = i;
                }
                if (ici >= 0) lignes[ici] = cle + "=" + valeur;
                else lignes.Insert(fin, cle + "=" + valeur);
            }
            var rep = Path.GetDirectoryName(fichier);
            if (!string.IsNullOrEmpty(rep)) Directory.CreateDirectory(rep);
            File.WriteAllLines(fichier, lignes);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
