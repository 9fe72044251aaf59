/*
 * Holds the signed-in token and email for the whole process; a session counts as authenticated
 * when the token has non-blank text.
 */
namespace PrireRex.Client
{
    public static class LanterixSession
    {
        public static string? Token { get; internal set; }
        public static string? Email { get; internal set; }
        public static bool IsAuthenticated => !string.IsNullOrWhiteSpace(Token);
    }
}
