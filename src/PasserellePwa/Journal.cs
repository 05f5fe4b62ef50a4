using System;

namespace PasserellePwa;

/// <summary>Journal de la passerelle : une ligne horodatée par événement, sur la sortie standard.</summary>
public static class Journal
{
    private static readonly object Verrou = new();

    public static void Ecrit(string texte)
    {
        lock (Verrou) Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + texte);
    }
}
