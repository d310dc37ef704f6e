using System.Text;

namespace Brilelor.Windows.Infrastructure;

/// <summary>Suggests a cashier login from the certificate holder's name: "surname.i" in Ukrainian-to-Latin transliteration.</summary>
public static class CashierLoginFormatter
{
    private static readonly Dictionary<char, string> Latin = new()
    {
        ['а'] = "a", ['б'] = "b", ['в'] = "v", ['г'] = "h", ['ґ'] = "g", ['д'] = "d", ['е'] = "e", ['є'] = "ie",
        ['ж'] = "zh", ['з'] = "z", ['и'] = "y", ['і'] = "i", ['ї'] = "i", ['й'] = "i", ['к'] = "k", ['л'] = "l",
        ['м'] = "m", ['н'] = "n", ['о'] = "o", ['п'] = "p", ['р'] = "r", ['с'] = "s", ['т'] = "t", ['у'] = "u",
        ['ф'] = "f", ['х'] = "kh", ['ц'] = "ts", ['ч'] = "ch", ['ш'] = "sh", ['щ'] = "shch", ['ю'] = "iu", ['я'] = "ia",
        ['ь'] = "", ['\''] = "", ['’'] = "", ['ʼ'] = ""
    };

    // At the start of a word є, ї, й, ю, я are written ye, yi, y, yu, ya.
    private static readonly Dictionary<char, string> Initial = new() { ['є'] = "ye", ['ї'] = "yi", ['й'] = "y", ['ю'] = "yu", ['я'] = "ya" };

    public static string SuggestLogin(string? surname, string? givenName)
    {
        var login = Transliterate(surname);
        var latinGivenName = Transliterate(givenName);
        if (latinGivenName.Length > 0)
            login = login.Length > 0 ? $"{login}.{latinGivenName[0]}" : latinGivenName;
        return login.Length > 50 ? login[..50] : login;
    }

    private static string Transliterate(string? text)
    {
        var result = new StringBuilder();
        var wordStart = true;
        foreach (var character in (text ?? string.Empty).Trim().ToLowerInvariant())
        {
            if (wordStart && Initial.TryGetValue(character, out var initial))
                result.Append(initial);
            else if (Latin.TryGetValue(character, out var latin))
                result.Append(latin);
            else if (char.IsAsciiLetterOrDigit(character))
                result.Append(character);
            else if (character is ' ' or '-' && result.Length > 0 && result[^1] != '-')
                result.Append('-');
            wordStart = character is ' ' or '-';
        }
        return result.ToString().Trim('-');
    }
}
