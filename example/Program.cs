/*
 * Builds the Host for the scene named by the first argument, then feeds each command line to Run.
 * An ArgumentException while building the Host ends the program with exit code 1, while a bad
 * command only prints an error and reading goes on.
 */
using System;
using System.Globalization;
using LANDANIX.Example;

// Lance une scène du bac à sable (Bac_Planete par défaut) et lit les commandes sur l'entrée
// standard, une par ligne ; « # » ouvre un commentaire ; la fin de l'entrée termine.
Host host;
try
{
    host = new Host(args.Length > 0 ? args[0] : "Bac_Planete");
}
catch (ArgumentException e)
{
    Console.Error.WriteLine(e.Message);
    return 1;
}

string line;
while ((line = Console.ReadLine()) != null)
{
    int comment = line.IndexOf('#');
    string[] words = (comment >= 0 ? line.Substring(0, comment) : line).Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    try
    {
        Run(host, words);
    }
    catch (Exception e) when (e is ArgumentException || e is FormatException || e is IndexOutOfRangeException)
    {
        // IndexOutOfRangeException comes from a missing word, as in 'click 10', where Number(2)
        // reads past the end of words.
        Console.WriteLine("Erreur : " + (e is IndexOutOfRangeException ? $"arguments manquants pour « {words[0]} »." : e.Message));
    }
}
return 0;

static void Run(Host host, string[] words)
{
    // With invariant culture, '1.5' parses and '1,5' fails with a FormatException.
    float Number(int index) => float.TryParse(words[index], NumberStyles.Float, CultureInfo.InvariantCulture, out float value)
        ? value : throw new FormatException($"nombre attendu au lieu de « {words[index]} ».");
    switch (words[0])
    {
        // The cast truncates, so 'frames 2.9' runs 2 frames.
        case "frames": host.Frames((int)Number(1)); break;
        case "point": host.Point(Number(1), Number(2)); break;
        case "click": host.Click(Number(1), Number(2)); break;
        case "drag": host.Drag(Number(1), Number(2), Number(3), Number(4)); break;
        case "scroll": host.Scroll(Number(1)); break;
        case "pinch": host.Pinch(Number(1), Number(2)); break;
        case "key": host.Key(words[1]); break;
        case "hold": host.Hold(words[1], (int)Number(2)); break;
        // Rejoining the words keeps captions that contain spaces. A bare 'button' gives an empty
        // prefix, which matches the last button drawn.
        case "button": host.Button(string.Join(" ", words, 1, words.Length - 1)); break;
        case "show": Console.WriteLine(host.Show()); break;
        default: throw new ArgumentException($"Commande inconnue : {words[0]}.");
    }
}
