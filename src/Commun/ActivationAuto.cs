namespace ZalriTix.Commun;

/// <summary>Signale l'activation de la licence (la fenêtre principale réaffiche alors « Version enregistrée »).</summary>
public static class ActivationAuto
{
    public static event Action ActivationReussie;

    internal static void Signale() => ActivationReussie?.Invoke();
}
