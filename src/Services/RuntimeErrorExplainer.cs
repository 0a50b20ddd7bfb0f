/*
 * Turns a failed command's runtime error into a Polish explanation with four parts: meaning,
 * likely cause, suggested fix, and an example diagnostic command. Explain reads the error message,
 * identifier and category from the report, with nulls coerced to empty strings. It also extracts
 * the command, module and computer names with regexes. The error is then tested against an ordered
 * chain of case-insensitive substring checks on these fields, and the first branch that matches
 * returns. Because of that ordering, a specific branch must stay above any broader branch that
 * would also match. When nothing matches, a general fallback is returned that quotes the error
 * category when one is present.
 */
using System.Text.RegularExpressions;
using GalmeLia.Models;

namespace GalmeLia.Services;

/// <summary>
/// Example holds a command the user can run next. It is an empty string in the parser-error case.
/// </summary>
public sealed record RuntimeErrorExplanation(string Meaning, string Cause, string Fix, string Example);

public static partial class RuntimeErrorExplainer
{
    public static RuntimeErrorExplanation Explain(CommandReport report)
    {
        // Coercing to empty strings lets every Contains call below run without a null check.
        var message = report.RuntimeErrorMessage ?? string.Empty;
        var identifier = report.RuntimeErrorId ?? string.Empty;
        var category = report.RuntimeErrorCategory ?? string.Empty;
        // Falls back to the word "polecenie" when no name can be parsed, so the Get-Help and
        // Get-Command examples are still complete commands.
        var command = FirstCommandName(report.Command);
        var module = ExtractModuleName(message);
        // Taken from a -ComputerName, -Server or -HostName argument in the command, or else from
        // "remote server X" in the message. It stays empty when neither is present.
        var computer = ExtractComputerName(report.Command, message);

        // Execution policy is checked first. An UnauthorizedAccess identifier counts here only
        // together with an execution-policy message. Otherwise it falls through to the
        // access-denied branch further down.
        if (Contains(identifier, "PSSecurityException")
            || (Contains(identifier, "UnauthorizedAccess") && Contains(message, "execution polic"))
            || Contains(message, "running scripts is disabled")
            || Contains(message, "wykonywanie skryptów jest wyłączone")
            || Contains(message, "about_Execution_Policies"))
        {
            return new RuntimeErrorExplanation(
                "Windows zablokował uruchomienie skryptu zgodnie z bieżącą polityką wykonywania PowerShell.",
                "Plik może pochodzić z Internetu, nie mieć zaufanego podpisu albo polityka ustawiona dla komputera, użytkownika lub domeny nie pozwala go uruchomić.",
                "Najpierw sprawdź wszystkie zakresy polityki. Nie ustawiaj bez potrzeby Unrestricted ani trwałego Bypass. Dla zaufanego, pobranego pliku sprawdź podpis i rozważ Unblock-File; politykę domenową powinien zmienić administrator domeny.",
                "Get-ExecutionPolicy -List");
        }

        // && binds tighter than ||, so each pair of conditions acts as a single alternative. A
        // ResourceUnavailable category counts only when the failed command is Import-Module.
        if (Contains(identifier, "Modules_ModuleNotFound")
            || Contains(message, "specified module") && Contains(message, "was not loaded")
            || Contains(message, "no valid module file was found")
            || Contains(message, "nie załadowano określonego modułu")
            || Contains(category, "ResourceUnavailable") && string.Equals(command, "Import-Module", StringComparison.OrdinalIgnoreCase))
        {
            // When the message is "The specified module 'Az.Accounts' was not loaded", the example
            // becomes "Get-Module -ListAvailable -Name 'Az.Accounts'". Without a module name, a
            // placeholder is used.
            var moduleLabel = string.IsNullOrWhiteSpace(module) ? "wskazanego modułu" : $"modułu {module}";
            var moduleExample = string.IsNullOrWhiteSpace(module) ? "'<nazwa-modułu>'" : $"'{module}'";
            return new RuntimeErrorExplanation(
                $"PowerShell nie może załadować {moduleLabel}.",
                "Moduł nie jest zainstalowany, znajduje się poza PSModulePath, ma niezgodną wersję albo uruchomiona edycja PowerShell go nie obsługuje.",
                "Sprawdź dostępne wersje modułu i ścieżki wyszukiwania. Dopiero potem zainstaluj właściwy moduł z zaufanego repozytorium lub doinstaluj wymaganą funkcję systemu.",
                $"Get-Module -ListAvailable -Name {moduleExample}");
        }

        // This sits above the remoting and network branches. As a result, AD connection messages
        // such as "unable to contact the server" get domain-specific advice.
        if (Contains(identifier, "ADServerDownException")
            || Contains(message, "Active Directory Web Services")
            || Contains(message, "server is not operational")
            || Contains(message, "unable to contact the server")
            || Contains(message, "nie można skontaktować się z serwerem Active Directory"))
        {
            return new RuntimeErrorExplanation(
                "Polecenie Active Directory nie może połączyć się z kontrolerem domeny.",
                "Komputer może być poza siecią firmową lub VPN, DNS może wskazywać niewłaściwe serwery, kontroler domeny może być niedostępny albo usługa AD Web Services nie odpowiada.",
                "Potwierdź połączenie z domeną, serwery DNS i wykrywanie kontrolera. Jeśli wskazujesz -Server, sprawdź również port 9389 na tym konkretnym hoście.",
                "Get-ADDomainController -Discover");
        }

        // Matches the AD "object with identity not found" error by its identifier or by the
        // English or Polish message.
        if (Contains(identifier, "ADIdentityNotFoundException")
            || Contains(message, "Cannot find an object with identity")
            || Contains(message, "Nie można odnaleźć obiektu o tożsamości"))
        {
            return new RuntimeErrorExplanation(
                "Active Directory nie znalazło wskazanego użytkownika, komputera, grupy albo jednostki organizacyjnej.",
                "Identyfikator może być błędny, obiekt może znajdować się w innej domenie lub został usunięty, przeniesiony albo przemianowany.",
                "Najpierw wyszukaj obiekt poleceniem odczytowym i potwierdź właściwą domenę lub parametr -Server. Nie wykonuj zmiany, dopóki wynik nie wskaże dokładnie jednego obiektu.",
                "Get-ADUser -Filter \"SamAccountName -eq 'uzytkownik'\" -Properties Enabled");
        }

        // The "Connecting to remote server" text counts only when "failed" also appears. Remoting
        // is checked before name resolution, so a WinRM message that also mentions an unresolved
        // name is reported as a remoting failure.
        if (Contains(identifier, "PSRemotingTransportException")
            || Contains(message, "WinRM cannot complete the operation")
            || Contains(message, "WinRM client cannot process the request")
            || (Contains(message, "Connecting to remote server") && Contains(message, "failed"))
            || Contains(message, "Klient WinRM nie może przetworzyć żądania"))
        {
            // The extracted host is wrapped in single quotes. "'SERVER01'" is the sample host used
            // when no computer name was found.
            var host = string.IsNullOrWhiteSpace(computer) ? "'SERVER01'" : $"'{computer}'";
            return new RuntimeErrorExplanation(
                "PowerShell Remoting nie nawiązał sesji ze zdalnym komputerem.",
                "Host może być niedostępny, usługa WinRM może nie działać, zapora może blokować port 5985/5986, nazwa może rozwiązywać się błędnie albo bieżące konto nie ma prawa do zdalnej sesji.",
                "Sprawdź DNS i Test-WSMan dla dokładnego hosta. Dopiero później weryfikuj konfigurację WinRM, reguły zapory, HTTPS/TrustedHosts oraz członkostwo w grupie Remote Management Users.",
                $"Test-WSMan -ComputerName {host}");
        }

        if (Contains(identifier, "NameResolutionFailure")
            || Contains(message, "No such host is known")
            || Contains(message, "could not be resolved")
            || Contains(message, "remote name could not be resolved")
            || Contains(message, "Nie można rozpoznać nazwy zdalnej"))
        {
            // "'server.contoso.local'" is the sample host used when no computer name was found in
            // the command or message.
            var host = string.IsNullOrWhiteSpace(computer) ? "'server.contoso.local'" : $"'{computer}'";
            return new RuntimeErrorExplanation(
                "System DNS nie potrafi zamienić podanej nazwy hosta na adres IP.",
                "W nazwie może być literówka, komputer może używać niewłaściwych serwerów DNS albo wymagany rekord nie istnieje lub nie jest jeszcze dostępny.",
                "Sprawdź nazwę bez wykonywania właściwej operacji, porównaj sufiks DNS i serwery przypisane do aktywnego interfejsu.",
                $"Resolve-DnsName {host}");
        }

        // This catches failures that were not matched by the DNS branch above it, including
        // timeouts, refused connections and web request errors. The example always tests port 443,
        // whatever port the command used.
        if (Contains(identifier, "WebCmdletWebResponseException")
            || Contains(identifier, "HttpRequestException")
            || Contains(message, "actively refused")
            || Contains(message, "connection timed out")
            || Contains(message, "operation has timed out")
            || Contains(message, "network path was not found")
            || Contains(message, "Nie można nawiązać połączenia")
            || Contains(message, "Upłynął limit czasu"))
        {
            var host = string.IsNullOrWhiteSpace(computer) ? "'SERVER01'" : $"'{computer}'";
            return new RuntimeErrorExplanation(
                "Połączenie sieciowe nie dotarło do usługi docelowej.",
                "Host lub port może być niedostępny, zapora może odrzucać ruch, usługa może nie nasłuchiwać albo po drodze występuje problem z trasą, VPN lub proxy.",
                "Najpierw potwierdź DNS, osiągalność hosta i konkretny port. Sam ping nie wystarcza do sprawdzenia usługi TCP.",
                $"Test-NetConnection -ComputerName {host} -Port 443");
        }

        // An unresolved parameter set gets a dedicated explanation for Search-ADAccount, compared
        // case-insensitively. Any other command gets generic advice to pick parameters from one
        // syntax line.
        if (Contains(identifier, "AmbiguousParameterSet")
            || Contains(message, "Parameter set cannot be resolved")
            || Contains(message, "Nie można rozpoznać zestawu parametrów"))
        {
            if (string.Equals(command, "Search-ADAccount", StringComparison.OrdinalIgnoreCase))
            {
                return new RuntimeErrorExplanation(
                    "PowerShell rozpoznał Search-ADAccount, ale nie otrzymał informacji, jakiego rodzaju kont ma szukać.",
                    "To polecenie wymaga kryterium, na przykład kont zablokowanych, wyłączonych, wygasłych albo nieaktywnych. Bez takiego przełącznika PowerShell nie może wybrać właściwego zestawu parametrów.",
                    "Dodaj jedno kryterium wyszukiwania. Opcjonalnie ogranicz wynik przez -UsersOnly albo -ComputersOnly.",
                    "Search-ADAccount -LockedOut -UsersOnly");
            }

            return new RuntimeErrorExplanation(
                "PowerShell zna polecenie, ale nie potrafi wybrać jednego wariantu jego składni.",
                "Brakuje parametru rozstrzygającego albo połączono parametry należące do różnych zestawów.",
                $"Sprawdź dostępne warianty przez Get-Help {command} -Full, a następnie wybierz parametry z jednego wiersza składni.",
                $"Get-Help {command} -Full");
        }

        // Matches a parameter name the command does not accept, by its identifier or by the
        // English or Polish message.
        if (Contains(identifier, "NamedParameterNotFound")
            || Contains(message, "parameter cannot be found that matches parameter name")
            || Contains(message, "Nie można odnaleźć parametru o nazwie"))
        {
            return new RuntimeErrorExplanation(
                "Polecenie istnieje, ale podana nazwa parametru nie jest przez nie obsługiwana.",
                "Najczęściej oznacza to literówkę, parametr z innej wersji PowerShell albo parametr należący do innego polecenia.",
                $"Wyświetl parametry przez Get-Help {command} -Full i popraw nazwę przełącznika.",
                $"Get-Help {command} -Full");
        }

        // The parser branch also matches on the category. It is the only branch here that returns
        // an empty Example.
        if (Contains(identifier, "ParserError")
            || Contains(identifier, "IncompleteParseException")
            || Contains(identifier, "UnexpectedToken")
            || Contains(message, "Unexpected token")
            || Contains(message, "Missing closing")
            || Contains(message, "missing the terminator")
            || Contains(message, "Nieoczekiwany token")
            || Contains(category, "ParserError"))
        {
            return new RuntimeErrorExplanation(
                "PowerShell zatrzymał polecenie przed wykonaniem, ponieważ składnia jest niepełna albo elementy znajdują się w złej kolejności.",
                "Najczęściej brakuje cudzysłowu, nawiasu, klamry, wartości po parametrze lub operatora potoku. Wiersz i pozycja z komunikatu wskazują miejsce, w którym parser przestał rozumieć kod.",
                "Sprawdź wskazany wiersz od lewej strony, domknij pary znaków i podziel długą instrukcję na krótsze fragmenty. Po poprawce uruchom ponownie samą analizę przed wykonaniem.",
                string.Empty);
        }

        // Matches values rejected by a parameter's validation, including null or empty arguments.
        if (Contains(identifier, "ParameterArgumentValidationError")
            || Contains(message, "Cannot validate argument on parameter")
            || Contains(message, "argument is null or empty")
            || Contains(message, "Nie można zweryfikować argumentu parametru"))
        {
            return new RuntimeErrorExplanation(
                "Parametr został rozpoznany, ale przekazana wartość nie spełnia jego wymagań.",
                "Wartość może być pusta, spoza dozwolonego zakresu, mieć zły format albo nie przechodzić reguły walidacyjnej polecenia.",
                $"Sprawdź opis parametru i typ oczekiwanej wartości przez Get-Help {command} -Parameter *.",
                $"Get-Help {command} -Parameter *");
        }

        // Matches a value that PowerShell could not bind to any positional parameter. The example
        // is Get-Command -Syntax for the failed command.
        if (Contains(identifier, "PositionalParameterNotFound")
            || Contains(message, "positional parameter cannot be found")
            || Contains(message, "Nie można odnaleźć parametru pozycyjnego"))
        {
            return new RuntimeErrorExplanation(
                "PowerShell potraktował jedną z wartości jako argument pozycyjny, ale polecenie nie ma dla niej miejsca.",
                "Może brakować nazwy parametru, wartość ze spacją może nie być ujęta w cudzysłowy albo poprzedni parametr otrzymał za dużo argumentów.",
                "Dodaj jawne nazwy parametrów i porównaj polecenie z jego składnią.",
                $"Get-Command {command} -Syntax");
        }

        // Matches both the identifier and the English and Polish wording of missing mandatory
        // parameters.
        if (Contains(identifier, "MissingMandatoryParameter")
            || Contains(message, "missing mandatory parameters")
            || Contains(message, "one or more mandatory parameters")
            || Contains(message, "brakuje co najmniej jednego parametru obowiązkowego"))
        {
            return new RuntimeErrorExplanation(
                "Polecenie jest poprawne, ale brakuje wartości wymaganej do określenia celu operacji.",
                "PowerShell nie może bezpiecznie zgadnąć nazwy obiektu, ścieżki, komputera lub innego obowiązkowego parametru.",
                "Wyświetl składnię, uzupełnij wymagany parametr jawnie i ponownie sprawdź komendę.",
                $"Get-Command {command} -Syntax");
        }

        // With -ErrorAction SilentlyContinue, Get-Command prints nothing instead of an error when
        // the name is still unknown.
        if (Contains(identifier, "CommandNotFoundException")
            || Contains(message, "is not recognized as the name")
            || Contains(message, "nie jest rozpoznawana jako nazwa"))
        {
            return new RuntimeErrorExplanation(
                "PowerShell nie znalazł wpisanego polecenia.",
                "Może występować literówka, brakować wymaganego modułu albo programu w zmiennej PATH.",
                "Sprawdź pisownię i użyj Get-Command. Jeśli to cmdlet modułu, sprawdź Get-Module -ListAvailable.",
                $"Get-Command {command} -ErrorAction SilentlyContinue");
        }

        // These fragments are broad, so this branch sits after the specific parameter branches and
        // only receives binding errors those did not catch.
        if (Contains(identifier, "ParameterBinding")
            || Contains(message, "Cannot bind")
            || Contains(message, "Cannot convert value")
            || Contains(message, "Nie można powiązać")
            || Contains(message, "Nie można przekonwertować wartości")
            || Contains(message, "Missing an argument")
            || Contains(message, "Brak argumentu"))
        {
            return new RuntimeErrorExplanation(
                "PowerShell nie mógł przypisać podanej wartości do parametru.",
                "Parametr może wymagać innego typu wartości, argumentu po swojej nazwie albo danych przekazanych potokiem.",
                $"Sprawdź opis i przykłady parametru przez Get-Help {command} -Full.",
                $"Get-Help {command} -Examples");
        }

        // Reached only after the execution-policy branch has been ruled out. The meaning text
        // names the command that was denied.
        if (Contains(message, "Access is denied")
            || Contains(message, "Odmowa dostępu")
            || Contains(message, "requires elevation")
            || Contains(message, "wymaga podniesienia uprawnień")
            || Contains(identifier, "UnauthorizedAccess")
            || Contains(identifier, "PermissionDenied"))
        {
            return new RuntimeErrorExplanation(
                $"PowerShell rozpoznał {command}, ale bieżące konto nie ma prawa do wykonania tej operacji.",
                "Brak może dotyczyć konkretnego pliku, klucza rejestru, usługi, udziału, hosta zdalnego albo roli administracyjnej — nie zawsze całej konsoli.",
                "Ustal dokładny zasób i wymagane prawo. Najpierw sprawdź właściciela, ACL lub przypisaną rolę; uruchamiaj konsolę jako administrator tylko wtedy, gdy ta konkretna operacja tego wymaga.",
                "whoami /all");
        }

        // The example path is a fixed sample, not the path from the failed command.
        if (Contains(message, "Cannot find path")
            || Contains(message, "Nie można odnaleźć ścieżki")
            || Contains(message, "drive does not exist")
            || Contains(message, "Could not find file")
            || Contains(identifier, "PathNotFound")
            || Contains(identifier, "ItemNotFound")
            || Contains(identifier, "DriveNotFoundException"))
        {
            return new RuntimeErrorExplanation(
                "PowerShell nie znalazł wskazanego pliku, katalogu, dysku albo zasobu providera.",
                "Ścieżka może zawierać literówkę, być względna wobec innego katalogu, wskazywać niezamapowany dysk albo zasób może już nie istnieć.",
                "Sprawdź bieżący katalog i wartość przez Test-Path. Dla dosłownej nazwy zawierającej nawiasy lub symbole wieloznaczne użyj -LiteralPath i pełnej ścieżki.",
                "Test-Path -LiteralPath 'C:\\ścieżka\\do\\zasobu'");
        }

        // This is the fallback when no pattern matched. Its cause shows the raw error category, or
        // points to the original message when the category is blank.
        return new RuntimeErrorExplanation(
            "PowerShell rozpoznał polecenie, ale zgłosił problem podczas jego wykonania.",
            string.IsNullOrWhiteSpace(report.RuntimeErrorCategory)
                ? "Szczegół techniczny znajduje się w oryginalnym komunikacie poniżej."
                : $"Kategoria błędu: {report.RuntimeErrorCategory}.",
            $"Sprawdź parametry i przykłady przez Get-Help {command} -Examples. Jeśli błąd dotyczy zasobu, potwierdź jego nazwę, dostępność i swoje uprawnienia.",
            $"Get-Help {command} -Examples");
    }

    /// <summary>
    /// Uses the same pattern as in ResultVerificationService, but returns "polecenie" instead of an
    /// empty string when nothing matches.
    /// </summary>
    private static string FirstCommandName(string command)
    {
        var match = FirstCommandRegex().Match(command ?? string.Empty);
        return match.Success ? match.Groups[1].Value : "polecenie";
    }

    /// <summary>
    /// Returns the quoted name that follows "module" or "modułu", or an empty string if there is
    /// none.
    /// </summary>
    private static string ExtractModuleName(string message)
    {
        var match = ModuleNameRegex().Match(message ?? string.Empty);
        return match.Success ? match.Groups["value"].Value : string.Empty;
    }

    /// <summary>
    /// A name taken from the command's parameters wins over one found in the message text.
    /// </summary>
    private static string ExtractComputerName(string command, string message)
    {
        var fromCommand = ComputerParameterRegex().Match(command ?? string.Empty);
        if (fromCommand.Success)
        {
            return fromCommand.Groups["value"].Value;
        }

        var fromMessage = RemoteComputerRegex().Match(message ?? string.Empty);
        return fromMessage.Success ? fromMessage.Groups["value"].Value : string.Empty;
    }

    /// <summary>
    /// Callers pass non-null values because Explain coerces all inputs first. The comparison is
    /// ordinal and ignores case.
    /// </summary>
    private static bool Contains(string value, string fragment)
    {
        return value.Contains(fragment, StringComparison.OrdinalIgnoreCase);
    }

    [GeneratedRegex(@"^\s*(?:&\s*)?['\""]?([A-Za-z][A-Za-z0-9_.-]*)", RegexOptions.CultureInvariant)]
    private static partial Regex FirstCommandRegex();

    /// <summary>
    /// The name must sit in single or double quotes directly after the keyword. Only the characters
    /// inside the quotes are captured.
    /// </summary>
    [GeneratedRegex("(?:module|modułu)\\s+['\\\"](?<value>[A-Za-z0-9_.-]+)['\\\"]", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex ModuleNameRegex();

    /// <summary>
    /// The opening quote is optional. Capture stops at the first character outside letters, digits,
    /// underscore, dot and hyphen, so a closing quote is left out.
    /// </summary>
    [GeneratedRegex(@"-(?:ComputerName|Server|HostName)\s+['\""]?(?<value>[A-Za-z0-9_.-]+)", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex ComputerParameterRegex();

    /// <summary>
    /// Finds the host named after "remote server" in English messages or "serwerem zdalnym" in
    /// Polish ones.
    /// </summary>
    [GeneratedRegex(@"(?:remote server|serwerem zdalnym)\s+['\""]?(?<value>[A-Za-z0-9_.-]+)", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex RemoteComputerRegex();
}
