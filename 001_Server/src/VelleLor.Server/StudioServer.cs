/*
 * Gives StudioServer a source-generated regex that matches clock-time ranges.
 */
using System.Text.RegularExpressions;

namespace VelleLor.Server;

public static partial class StudioServer
{
    /// <summary>
    /// Matches 24-hour ranges such as 09:00–13:30 or 08:15-12:00, with an en dash or hyphen between
    /// them, while 24:00 fails because hours stop at 23.
    /// </summary>
    [GeneratedRegex(@"^([01]\d|2[0-3]):[0-5]\d[–-]([01]\d|2[0-3]):[0-5]\d$")]
    private static partial Regex Orario();
}
