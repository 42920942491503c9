// Stand-in for the game's Localization: each "$token" becomes readable English made from the
// token itself, e.g. "$item_fine_wood" -> "Fine Wood" and "$piece_chest_wood" -> "Chest Wood".
using System.Globalization;
using System.Text.RegularExpressions;

public class Localization
{
    public static Localization instance { get; set; } = new Localization();

    public string Localize(string text) =>
        Regex.Replace(text ?? "", @"\$([A-Za-z0-9]+)_(\w+)", token => Readable(token.Groups[2].Value));

    private static string Readable(string words) =>
        CultureInfo.InvariantCulture.TextInfo.ToTitleCase(words.Replace('_', ' '));
}
